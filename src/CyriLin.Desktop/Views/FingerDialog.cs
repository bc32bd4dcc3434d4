/*
 * Avalonia dialog window that loads its markup and closes from a routed event handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CyriLin.Desktop.Views
{
    public partial class FingerDialog : Window
    {
        public FingerDialog()
        {
            InitializeComponent(true);
        }

        private void OnClose(object? sender, RoutedEventArgs e)
        {
            // Closing without a result value gives any ShowDialog caller the default result.
            Close();
        }
    }
}
