using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CyriLin.Core.Localization;
using CyriLin.Desktop.Localization;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public partial class MainWindow : Window
{
    
    private Views.EmployeeManagerView? _employeeManagerView;
    private bool _restoringMaximizedState;

    private bool _isChromeDragging;
    private bool _isChromeResizing;
    private Point _chromeDragStart;
    private Point _chromeResizeStart;
    private double _chromeResizeStartWidth;
    private double _chromeResizeStartHeight;
    public MainWindow()
    {
        InitializeComponent();

        KeyDown += OnKeyDown;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F12)
        {
#if DEBUG
            this.AttachDevTools();
#endif
            e.Handled = true;
        }
    }

    private static Binding WindowCommandBinding(string commandName)
    {
        return new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };
    }

    private static FuncTemplate<Panel?> CreateWrapItemsPanel()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }

    private static FuncDataTemplate<object> CreateSkinItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var skinButton = new Button();
            skinButton.Classes.Add("skin");
            skinButton.Bind(Button.CommandProperty, WindowCommandBinding("SelectSkinCommand"));
            skinButton.Bind(Button.CommandParameterProperty, new Binding());

            var primarySwatch = new Border();
            primarySwatch.Bind(Border.BackgroundProperty, new Binding("PrimaryBrush"));

            var secondarySwatch = new Border();
            Grid.SetColumn(secondarySwatch, 1);
            secondarySwatch.Bind(Border.BackgroundProperty, new Binding("SecondaryBrush"));

            var swatchGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,3*") };
            swatchGrid.Children.Add(primarySwatch);
            swatchGrid.Children.Add(secondarySwatch);

            var swatch = new Border
            {
                Height = 46,
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Child = swatchGrid
            };

            var nameText = new TextBlock
            {
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            nameText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                Converter = TranslateValueConverter.Instance,
                Bindings =
                {
                    new Binding("NameKey"),
                    new Binding("CurrentLanguage") { Source = Loc.Instance }
                }
            });

            var content = new StackPanel { Spacing = 6 };
            content.Children.Add(swatch);
            content.Children.Add(nameText);

            skinButton.Content = content;
            return skinButton;
        });
    }

    private static FuncDataTemplate<object> CreateLanguageItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var languageButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6)
            };
            languageButton.Bind(Button.CommandProperty, WindowCommandBinding("SelectLanguageCommand"));
            languageButton.Bind(Button.CommandParameterProperty, new Binding("Code"));

            var icon = new Image
            {
                Source = MainWindowViewModel.LanguageIcon,
                Width = 20,
                Height = 20
            };

            var badgeText = new TextBlock
            {
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 12
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("ShortCode"));

            var badge = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF1E88E5),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = badgeText
            };

            var nameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            content.Children.Add(icon);
            content.Children.Add(badge);
            content.Children.Add(nameText);

            languageButton.Content = content;
            return languageButton;
        });
    }
}
