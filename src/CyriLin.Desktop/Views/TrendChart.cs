/*
 * Draws a line-and-area chart of Points. Points are spaced evenly across the width and scaled
 * vertically against the series maximum inside fixed padding. The filled area under the curve uses
 * a vertical gradient of the accent colour. The line and the white round markers are drawn on top,
 * with each value above its marker and its label along the bottom. A series needs at least two
 * points to be drawn.
 */
using Avalonia;
using Avalonia.Media;

namespace CyriLin.Desktop.Views;

/// <summary>Gráfico de tendencia — área con línea y marcadores.</summary>
public sealed class TrendChart : ChartBase
{
    public override void Render(DrawingContext ctx)
    {
        var pts = Points ?? System.Array.Empty<CyriLin.Data.Reports.ChartPoint>();
        // This also guards the division by Count - 1 in At.
        if (pts.Count < 2) return;
        double w = Bounds.Width, h = Bounds.Height;
        const double padX = 14, padTop = 18, padBottom = 18;
        // Because the scale is never below 1, an all-zero series lies flat on the baseline instead
        // of dividing by zero.
        double max = System.Math.Max(1, pts.Max(p => p.Value));

        // With w = 228 and 5 points, x is 14, 64, 114, 164, 214. With h = 118, a value equal to
        // max sits at y = 18 and half of max at y = 59.
        Point At(int i) => new(
            padX + (w - 2 * padX) * i / (pts.Count - 1),
            h - padBottom - (h - padBottom - padTop) * pts[i].Value / max);

        // The gradient needs a concrete colour, so a non-solid Main falls back to SteelBlue for
        // the area only; the line and markers still use Main.
        Color accent = (Main as ISolidColorBrush)?.Color ?? Colors.SteelBlue;

        // Área bajo la curva (gradiente vertical del color de acento).
        var area = new StreamGeometry();
        using (var gc = area.Open())
        {
            // The area starts and ends on the baseline, so the closed figure fills down to the
            // axis.
            gc.BeginFigure(new Point(At(0).X, h - padBottom), isFilled: true);
            for (int i = 0; i < pts.Count; i++) gc.LineTo(At(i));
            gc.LineTo(new Point(At(pts.Count - 1).X, h - padBottom));
            gc.EndFigure(isClosed: true);
        }
        // Relative points span the area's own bounds, fading from alpha 90 at the top to fully
        // transparent at the bottom.
        ctx.DrawGeometry(new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.FromArgb(90, accent.R, accent.G, accent.B), 0),
                              new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 1) },
        }, null, area);

        // Línea de la serie.
        var line = new StreamGeometry();
        using (var gc = line.Open())
        {
            gc.BeginFigure(At(0), isFilled: false);
            for (int i = 1; i < pts.Count; i++) gc.LineTo(At(i));
            gc.EndFigure(isClosed: false);
        }
        ctx.DrawGeometry(null, new Pen(Main, thickness: 2.2,
            lineJoin: PenLineJoin.Round), line);

        // Marcadores + etiquetas (valor arriba, día abajo).
        for (int i = 0; i < pts.Count; i++)
        {
            ctx.DrawEllipse(Brushes.White, new Pen(Main, thickness: 2), At(i), 3.5, 3.5);
            // Values are rounded to whole numbers in the current culture.
            var v = Label(pts[i].Value.ToString("0", System.Globalization.CultureInfo.CurrentCulture), 10.5, Text, FontWeight.SemiBold);
            ctx.DrawText(v, new Point(At(i).X - v.Width / 2, At(i).Y - 17));
            var l = Label(pts[i].Label, 10, null);
            // Labels sit 3 below the baseline, inside the bottom padding.
            ctx.DrawText(l, new Point(At(i).X - l.Width / 2, h - padBottom + 3));
        }
    }
}
