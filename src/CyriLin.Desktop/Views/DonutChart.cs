/*
 * Draws a ring chart from the Points series: a faint grey track first, then one 16-wide arc for
 * each positive point, with its length proportional to that point's share of the total. Arcs start
 * at twelve o'clock and run clockwise, coloured by index from SegmentColors. A bold centre text
 * and an optional caption beneath it are drawn last. Changing the colours or either text triggers
 * a redraw.
 */
using Avalonia;
using Avalonia.Media;

namespace CyriLin.Desktop.Views;

/// <summary>Gráfico de dona con texto central — presencia aprobada / alertas / pendiente.</summary>
public sealed class DonutChart : ChartBase
{
    /// <summary>Colores de los segmentos en el orden de los puntos (Approved → Alerts → Pending).</summary>
    public static readonly StyledProperty<System.Collections.Generic.IReadOnlyList<string>?> SegmentColorsProperty =
        AvaloniaProperty.Register<DonutChart, System.Collections.Generic.IReadOnlyList<string>?>(nameof(SegmentColors));

    public static readonly StyledProperty<string?> CenterTextProperty =
        AvaloniaProperty.Register<DonutChart, string?>(nameof(CenterText));

    public static readonly StyledProperty<string?> CenterCaptionProperty =
        AvaloniaProperty.Register<DonutChart, string?>(nameof(CenterCaption));

    static DonutChart()
    {
        AffectsRender<DonutChart>(SegmentColorsProperty, CenterTextProperty, CenterCaptionProperty);
    }

    public System.Collections.Generic.IReadOnlyList<string>? SegmentColors
    {
        get => GetValue(SegmentColorsProperty);
        set => SetValue(SegmentColorsProperty, value);
    }

    /// <summary>Texto grande del centro de la dona.</summary>
    public string? CenterText
    {
        get => GetValue(CenterTextProperty);
        set => SetValue(CenterTextProperty, value);
    }

    /// <summary>Leyenda pequeña bajo el texto central.</summary>
    public string? CenterCaption
    {
        get => GetValue(CenterCaptionProperty);
        set => SetValue(CenterCaptionProperty, value);
    }

    public override void Render(DrawingContext ctx)
    {
        var pts = Points ?? System.Array.Empty<CyriLin.Data.Reports.ChartPoint>();
        // The ring fits the smaller side of the bounds. The radius is reduced by 8, half the
        // 16-wide stroke, so the stroke stays inside the control.
        double side = System.Math.Min(Bounds.Width, Bounds.Height);
        var c = new Point(Bounds.Width / 2, Bounds.Height / 2);
        double r = side / 2 - 8;
        double total = pts.Sum(p => p.Value);

        // Pista gris de fondo.
        ctx.DrawEllipse(null,
            new Pen(new SolidColorBrush(Color.FromArgb(40, 148, 163, 184), 1), thickness: 16), c, r, r);

        // With a total of zero or less, only the track and the text are drawn, which also avoids
        // dividing by zero below.
        if (total > 0)
        {
            // In screen coordinates y points down, so -π/2 is the top of the circle and increasing
            // angles move clockwise.
            double from = -System.Math.PI / 2;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                // Skipped points still advance i, so each colour stays tied to its point's
                // position rather than to the drawn order.
                if (p.Value <= 0) continue;
                // For values 3 and 1 (total 4), the sweeps are 3π/2 and π/2.
                double sweep = 2 * System.Math.PI * p.Value / total;
                // When SegmentColors is missing or shorter than the series, a fixed blue is used.
                string hex = SegmentColors is { Count: > 0 } sc && i < sc.Count ? sc[i] : "#3B82F6";
                var pen = new Pen(SolidColorBrush.Parse(hex), thickness: 16);
                // The sweep is capped just under a full turn because an arc whose start and end
                // coincide draws nothing; a single point holding the whole total would otherwise
                // vanish.
                ctx.DrawGeometry(null, pen, Arc(c, r, from, System.Math.Min(sweep, 2 * System.Math.PI - 0.0001)));
                from += sweep;
            }
        }

        // Texto central y su leyenda.
        if (CenterText is { } center)
        {
            var t = Label(center, 22, Text, FontWeight.Bold);
            // The text is raised 6 above true centre to leave room for the caption.
            ctx.DrawText(t, new Point(c.X - t.Width / 2, c.Y - t.Height / 2 - 6));
            if (CenterCaption is { } caption)
            {
                var cap = Label(caption, 10.5, null, FontWeight.Normal);
                // The caption starts at the bottom edge of the centre text, using the same 6
                // shift.
                ctx.DrawText(cap, new Point(c.X - cap.Width / 2, c.Y + t.Height / 2 - 6));
            }
        }
    }

    private static Geometry Arc(Point c, double r, double from, double sweep)
    {
        var g = new StreamGeometry();
        using var gc = g.Open();
        var start = new Point(c.X + r * System.Math.Cos(from), c.Y + r * System.Math.Sin(from));
        var end = new Point(c.X + r * System.Math.Cos(from + sweep), c.Y + r * System.Math.Sin(from + sweep));
        gc.BeginFigure(start, false);
        // The large-arc flag is needed for sweeps over π, because an endpoint arc would otherwise
        // take the short way round.
        gc.ArcTo(end, new Size(r, r), 0, sweep > System.Math.PI, SweepDirection.Clockwise);
        gc.EndFigure(false);
        return g;
    }
}
