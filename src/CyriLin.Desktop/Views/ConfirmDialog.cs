using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.Views;

/// <summary>Pregunta de confirmación: devuelve true solo con el botón de aceptar.</summary>
public sealed class ConfirmDialog : Window
{
    public ConfirmDialog() { }

    public ConfirmDialog(string title, string message, string okText)
    {
        Title = title;
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://CyriLin/Assets/cyrilin.ico")));
        Width = 440; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var cancel = new IconButton { Icon = "cancel", Text = L.T("Cancelar"), Classes = { "soft" }, IsCancel = true };
        cancel.Click += (_, _) => Close(false);
        var ok = new IconButton { Icon = "check", Text = okText, Classes = { "accent" }, IsDefault = true };
        ok.Click += (_, _) => Close(true);

        Content = new StackPanel
        {
            Margin = new Thickness(22, 18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = title, Classes = { "h2" }, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8, Margin = new Thickness(0, 8, 0, 0),
                    Children = { cancel, ok },
                },
            },
        };
    }
}
