/*
 * Builds small Avalonia control trees in code, without XAML, for icons, sidebar badges, site
 * labels and on/off tags. Each factory is static and returns fresh controls with no shared state.
 * Their content comes from ReflectionBinding by property name, so the names used here must match
 * properties on whatever DataContext the controls inherit. OptTag and ActiveTag both delegate to
 * Tag, which binds one flag property three ways.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public partial class MainWindow : Window
{
    // ── Icons ───────────────────────────────────────────────────────────────
    // returns a StackPanel with a small stroked icon and its label
    private static new StackPanel Icon()
    {
        var path = new Avalonia.Controls.Shapes.Path
        {
            StrokeThickness = 2.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        // Only Data and Stroke are bound and no Fill is set, so the geometry draws as an outline
        // coloured by IconBrush.
        path.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new ReflectionBinding("IconData"));
        path.Bind(Shape.StrokeProperty, new ReflectionBinding("IconBrush"));

        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Text"));

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 2, 0, 2),
            Children =
            {
                new Viewbox
                {
                    // The icon geometry uses a 24x24 coordinate space that the Viewbox scales down
                    // to 16x16, a factor of 16/24 ≈ 0.67, so the 2.6 stroke renders at about 1.7
                    // pixels.
                    Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center,
                    Child = new Canvas
                    {
                        Width = 24, Height = 24,
                        Children = { path }
                    }
                },
                label,
            }
        };
    }

    // ── Badges (sidebar footer) ─────────────────────────────────────────────
    // Grid with a title, a value and a thin progress bar
    private static Grid Badge()
    {
        var title = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));

        var value = new TextBlock { FontSize = 12 };
        // Column 1 is Auto, so the value text sits at the right edge and the title takes the
        // remaining star width, trimming with an ellipsis when space runs out.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new ReflectionBinding("ValueText"));
        // A resource observable is used instead of a fixed brush, so the colour follows changes to
        // the MutedText resource.
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("MutedText"));

        // Percent is read on a 0–100 scale, so a Percent of 45 fills 45% of the bar.
        var bar = new ProgressBar { Maximum = 100, Margin = new Thickness(0, 3, 0, 0) };
        Grid.SetRow(bar, 1);
        // Row 1 spanning both columns makes the bar run under both the title and the value.
        Grid.SetColumnSpan(bar, 2);
        bar.Bind(ProgressBar.ValueProperty, new ReflectionBinding("Percent"));

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 2, 0, 6),
            Children = { title, value, bar }
        };
    }

    // ── Helpers para construir árboles de forma compacta y sin XAML ───────────

    // Tag pequeño que se enciende con un valor bool
    private static Avalonia.Controls.Border OptTag() => Tag("OptActive");

    // Texto del sitio con sus coordenadas como tooltip
    private static TextBlock SiteLabel()
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("SiteText"));
        text.Bind(ToolTip.TipProperty, new ReflectionBinding("CoordsTip"));
        return text;
    }

    // Tag que se enciende con el estado activo
    private static Avalonia.Controls.Border ActiveTag() => Tag("Active");

    /// <summary>
    /// The flag names a DataContext property whose value becomes the text, while converters derive
    /// the foreground and background from the same value.
    /// </summary>
    private static Avalonia.Controls.Border Tag(string flag)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(flag));
        text.Bind(TextBlock.ForegroundProperty, new ReflectionBinding(flag) { Converter = Converters.TagForeground });

        var border = new Border
        {
            Classes = { "tag" },
            Child = text,
        };
        border.Bind(Border.BackgroundProperty, new ReflectionBinding(flag) { Converter = Converters.TagBackground });
        return border;
    }
}
