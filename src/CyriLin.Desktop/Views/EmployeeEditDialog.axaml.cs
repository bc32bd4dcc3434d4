/*
 * Edit dialog that, once opened, focuses the code box for a new employee or the name box
 * otherwise, then closes with true after saving or false on cancel. Saving runs through an
 * assigned async callback, and a false result keeps the dialog open.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CyriLin.Desktop.Views;

public partial class EmployeeEditDialog : Window
{
    public EmployeeEditDialog()
    {
        InitializeComponent();
        Opened += (_, _) =>
        {
            if (DataContext is ViewModels.EmployeeEditViewModel vm && vm.IsNew)
                CodeBox?.Focus();
            else
                NameBox?.Focus();
        };
    }

    // Solo el guardado en bd (sin relojes): lo conecta el ViewModel/ventana padre.
    public Func<Task<bool>>? SaveAsync { get; set; }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        if (SaveAsync == null) { Close(true); return; }
        // The button stays disabled during the await to block repeat saves, and finally re-enables
        // it even if saving throws.
        if (sender is Control c) c.IsEnabled = false;
        try
        {
            if (await SaveAsync()) Close(true);
        }
        finally
        {
            if (sender is Control c2) c2.IsEnabled = true;
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
