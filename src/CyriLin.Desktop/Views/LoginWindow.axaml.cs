using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        // Inicializa antes de decidir el modo, para que el estado y el foco
        // reflejen lo que el backend reporta.
        Opened += async (_, _) =>
        {
            if (DataContext is LoginViewModel vm)
            {
                await vm.InitializeAsync();
                if (vm.IsLogin && vm.UserName.Length > 0)
                    PasswordBox!.Focus();
                else
                    UserBox!.Focus();
            }
        };
    }

    private void OnExit(object? sender, RoutedEventArgs e) => Close();
}
