/*
 * Draws simple charts from a list of ChartPoint values. A shared base class holds the points and
 * brushes as styled properties that trigger a redraw. BarChart renders one bar per point with
 * value labels, axis labels on every other slot, and an optional dashed marker at the point whose
 * label matches Marker.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CyriLin.Data.Reports;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriLin.Desktop.Views;

public abstract class ChartBase : Avalonia.Controls.Control
{
    public static readonly StyledProperty<IReadOnlyList<ChartPoint>?> PointsProperty =
        AvaloniaProperty.Register<ChartBase, IReadOnlyList<ChartPoint>?>(nameof(Points));
    public static readonly StyledProperty<IBrush?> TextBrushProperty =
        AvaloniaProperty.Register<ChartBase, IBrush?>(nameof(TextBrush));
    public static readonly StyledProperty<IBrush?> AccentProperty =
        AvaloniaProperty.Register<ChartBase, IBrush?>(nameof(Accent));
    public IReadOnlyList<ChartPoint>? Points { get => GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
    public IBrush? TextBrush { get => GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }
    public IBrush? Accent { get => GetValue(AccentProperty); set => SetValue(AccentProperty, value); }

    static ChartBase()
    {
        // Any change to the points or brushes invalidates the visual, so Render runs again.
        AffectsRender<ChartBase>(PointsProperty, TextBrushProperty, AccentProperty);
    }

    /// <summary>
    /// Fallback brushes used when TextBrush or Accent are unset: gray for text and blue for bars.
    /// </summary>
    protected IBrush Text => TextBrush ?? Brushes.Gray;
    protected IBrush Main => Accent ?? SolidColorBrush.Parse("#3B82F6");

    protected FormattedText Label(string s, double size = 11, IBrush? brush = null, FontWeight weight = FontWeight.Normal)
        => new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, weight), size, brush ?? Text);
}

public sealed class BarChart : ChartBase
{
    public static readonly StyledProperty<string?> MarkerProperty =
        AvaloniaProperty.Register<BarChart, string?>(nameof(Marker));
    public string? Marker { get => GetValue(MarkerProperty); set => SetValue(MarkerProperty, value); }
    static BarChart()
    {
        AffectsRender<BarChart>(MarkerProperty);
    }

    /// <summary>
    /// Each point gets an equal slot across the width. The bottom 18 px hold the axis and labels,
    /// and the top 30 px leave room for the value text.
    /// </summary>
    public override void Render(DrawingContext ctx)
    {
        var pts = Points ?? System.Array.Empty<ChartPoint>();
        if (pts.Count == 0) { return; }
        var W = Bounds.Width; var H = Bounds.Height;
        // A floor of 1 keeps the scale defined when every value is zero or negative.
        double max = System.Math.Max(1, pts.Max(p => p.Value));
        double slot = W / pts.Count;
        // Bars fill 60% of their slot but are never thinner than 4 px.
        double barW = System.Math.Max(4, slot * 0.6);
        var axis = new Pen(Text, 0.5);
        ctx.DrawLine(axis, new Point(0, H - 18), new Point(W, H - 18));
        for (int i = 0; i < pts.Count; i++)
        {
            double x = slot * i + (slot - barW) / 2;
            // Example: H = 200, value 5, max 10 gives (200 − 48) × 5 / 10 = 76 px. Values of zero
            // or less produce no bar and no value label.
            double h = ((H - 18 - 30) * pts[i].Value) / max;
            var rect = new Rect(x, H - 18 - h, barW, h);
            if (h > 0)
            {
                var grad = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Lighten(Main), 0), new GradientStop(ColorOf(Main), 1) } };
                ctx.DrawRectangle(grad, null, rect, 3, 3);
                var v = Label(pts[i].Value.ToString("0", CultureInfo.CurrentCulture), 10.5, Text, FontWeight.SemiBold);
                ctx.DrawText(v, new Point(x + barW / 2 - v.Width / 2, rect.Top - 14));
            }
            // Only even-indexed slots get an axis label.
            if (i % 2 == 0)
            {
                var ls = Label(pts[i].Label, 10);
                ctx.DrawText(ls, new Point(slot * i + slot / 2 - ls.Width / 2, H - 18 + 3));
            }
            // The marker line sits at the slot's left edge, and its text is clamped so it stays
            // inside the width.
            if (pts[i].Label == Marker)
            {
                var dash = new Pen(SolidColorBrush.Parse("#EF4444"), 1.5) { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) };
                double mx = slot * i;
                ctx.DrawLine(dash, new Point(mx, 14), new Point(mx, H - 18));
                var m = Label(Marker!, 10, SolidColorBrush.Parse("#EF4444"), FontWeight.SemiBold);
                ctx.DrawText(m, new Point(System.Math.Max(0, System.Math.Min(W - m.Width, mx - m.Width / 2)), 0));
            }
        }
    }

    private static Color ColorOf(IBrush b) => (b as ISolidColorBrush)?.Color ?? Colors.SteelBlue;
    /// <summary>
    /// Blends each channel 35% toward white for the top of the gradient; for example, R = 59
    /// becomes 59 + 196 × 0.35 = 127.6, truncated to 127.
    /// </summary>
    private static Color Lighten(IBrush b) { var c = ColorOf(b); return Color.FromRgb((byte)(c.R + (255 - c.R) * 0.35), (byte)(c.G + (255 - c.G) * 0.35), (byte)(c.B + (255 - c.B) * 0.35)); }
}
