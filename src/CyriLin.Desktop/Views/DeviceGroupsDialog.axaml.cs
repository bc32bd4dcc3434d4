/*
 * Window code-behind: the constructor loads the controls defined in markup, and a routed-event
 * handler closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CyriLin.Desktop.Views;

public partial class DeviceGroupsDialog : Window
{
    public DeviceGroupsDialog()
    {
        InitializeComponent();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
