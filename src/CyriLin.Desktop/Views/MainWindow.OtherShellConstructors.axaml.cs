/*
 * Builds the main window and, in code, the templates for its report gallery. The parameterless
 * constructor hands off to the two-argument one with no service and fromSetup false. That
 * constructor loads the XAML, sets a new view model as DataContext, and on close disposes it and
 * shuts down ServiceCoordinator. GalleryTemplates builds a report card button bound to its item's
 * Icon, Title, Description and Trend, turns each Trend value into a bar, and builds a row whose
 * symbol and text share one Brush.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CyriLin.Desktop.Localization;
using CyriLin.Desktop.ViewModels;
using CyriLin.Service;
namespace CyriLin.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow() : this(null, false)
    {
    }

    public MainWindow(IDravonixService? service, bool fromSetup)
    {
        InitializeComponent();
        var shell = new MainWindowViewModel(service) { IsFromSetup = fromSetup };
        DataContext = shell;
        // The handler captures shell itself rather than reading DataContext, so the view model
        // created here is the one disposed even if DataContext is replaced later.
        Closed += (_, _) => { shell.Dispose(); ServiceCoordinator.Shutdown(); };
    }

    private static class GalleryTemplates
    {
        public static Control BuildReportCard(IServiceProvider serviceProvider)
        {
            var card = new Button();
            card.Classes.Add("galleryCard");
            // The card's own DataContext is the report item, so the command is looked up on the
            // enclosing Window's DataContext instead.
            card.Bind(Button.CommandProperty, new Binding("DataContext.OpenReportCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // A path-less Binding passes the whole report item as the command parameter.
            card.Bind(Button.CommandParameterProperty, new Binding());

            // ProvideValue may return a binding or a plain value. A binding is attached so the
            // tooltip keeps following it, while a plain value is set once.
            var tip = new T("Abrir este reporte").ProvideValue(serviceProvider);
            if (tip is BindingBase tipBinding)
                card.Bind(ToolTip.TipProperty, tipBinding);
            else
                ToolTip.SetTip(card, tip);

            // Column 0 holds the icon across rows 0–1, column 1 holds the title (row 0) and
            // description (row 1), and row 2 holds the trend strip across both columns.
            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,*,Auto")
            };
            card.Content = layout;

            var icon = new Image
            {
                Width = 40,
                Height = 40,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 12, 0)
            };
            icon.Bind(Image.SourceProperty, new Binding("Icon"));
            Grid.SetRowSpan(icon, 2);
            layout.Children.Add(icon);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            layout.Children.Add(title);

            var description = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            Grid.SetColumn(description, 1);
            Grid.SetRow(description, 1);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Classes.Add("caption");
            layout.Children.Add(description);

            var trendHost = new Border
            {
                Margin = new Thickness(0, 10, 0, 0),
                Height = 44,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 8, 6)
            };
            Grid.SetRow(trendHost, 2);
            Grid.SetColumnSpan(trendHost, 2);
            // A resource observable keeps the background in step when the resource changes, unlike
            // a one-time lookup.
            trendHost.Bind(Border.BackgroundProperty, trendHost.GetResourceObservable("SoftBackground"));
            layout.Children.Add(trendHost);

            // Each double in Trend becomes one bar, with that value as the bar's DataContext.
            var trend = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(BuildTrendPanel),
                ItemTemplate = new FuncDataTemplate<double>((_, _) => BuildTrendBar())
            };
            trend.Bind(ItemsControl.ItemsSourceProperty, new Binding("Trend"));
            trendHost.Child = trend;

            return card;
        }

        public static Panel BuildTrendPanel()
        {
            // A single-row UniformGrid gives every bar the same width, whatever the number of
            // values.
            return new UniformGrid { Rows = 1 };
        }

        public static Control BuildTrendBar()
        {
            var bar = new Border
            {
                Margin = new Thickness(3, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(2)
            };
            // The path-less binding sends the item's double through Converters.BarHeight. Bottom
            // alignment makes bars rise from the baseline inside the host's 44 height less 6+6
            // padding, leaving 32.
            bar.Bind(Layoutable.HeightProperty, new Binding { Converter = Converters.BarHeight });
            bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("AccentButtonBackground"));
            bar.Opacity = 0.75;
            return bar;
        }

        public static Control BuildMarkedRow()
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

            var mark = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                Width = 20
            };
            // The mark is docked left at a fixed 20 width, so the wrapping text added last fills
            // the remaining space.
            DockPanel.SetDock(mark, Dock.Left);
            mark.Bind(TextBlock.TextProperty, new Binding("Symbol"));
            mark.Bind(TextBlock.ForegroundProperty, new Binding("Brush"));
            row.Children.Add(mark);

            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.Bind(TextBlock.ForegroundProperty, new Binding("Brush"));
            row.Children.Add(text);

            return row;
        }
    }
}
