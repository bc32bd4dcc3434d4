using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

// Vista previa de una importación masiva: el usuario revisa las filas leídas del Excel
// y los relojes disponibles, elige los relojes y confirma.
public partial class ImportDialog : Window
{
    public ImportDialog() => InitializeComponent();

    /// <summary>
    /// Device check is started without awaiting, so the window appears at once; it is skipped
    /// unless DataContext is an ImportPreviewViewModel.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Al abrir se consulta el estado de conexión de los relojes.
        if (DataContext is ImportPreviewViewModel vm) vm.CheckDevicesAsync();
    }

    /// <summary>
    /// These only return the choice as the dialog result; the dialog itself never reloads or saves.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(ImportChoice.Cancel);
    private void OnReload(object? sender, RoutedEventArgs e) => Close(ImportChoice.Reload);
    private void OnSave(object? sender, RoutedEventArgs e) => Close(ImportChoice.Save);
    private void OnSelectAll(object? sender, RoutedEventArgs e) =>
        (DataContext as ImportPreviewViewModel)?.SelectAll(true);
    private void OnSelectNone(object? sender, RoutedEventArgs e) =>
        (DataContext as ImportPreviewViewModel)?.SelectAll(false);
}
