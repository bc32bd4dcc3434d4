/*
 * Code-behind for a dialog window whose save and cancel handlers close it with a true or false
 * result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CyriLin.Desktop.Views;

public partial class EmployeeDevicesDialog : Window
{
    public EmployeeDevicesDialog() => InitializeComponent();

    private void OnSave(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
