using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public class LoginWindow : Window
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal Avalonia.Controls.Border? FormCard;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal Avalonia.Controls.TextBox? UserBox;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal Avalonia.Controls.TextBox? PasswordBox;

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

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        FormCard = this.FindControl<Avalonia.Controls.Border>("FormCard");
        UserBox = this.FindControl<Avalonia.Controls.TextBox>("UserBox");
        PasswordBox = this.FindControl<Avalonia.Controls.TextBox>("PasswordBox");
    }
}
