using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Ventana del enrolamiento rápido por lector USB.
///
/// La captura la orquesta el ViewModel. La vista solo refleja: título, la
/// acción, las 3 pasadas, el estado y los botones. Cerrar la ventana cancela.
/// </summary>
public partial class UsbEnrollDialog : Window
{
    public UsbEnrollDialog()
    {
        InitializeComponent();
        // Every close, including OnClose, raises Closing, so Cancel runs however the window is
        // dismissed; skipped when DataContext is not a UsbEnrollViewModel.
        Closing += (_, _) => (DataContext as ViewModels.UsbEnrollViewModel)?.CancelCommand.Execute(null);
    }
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
