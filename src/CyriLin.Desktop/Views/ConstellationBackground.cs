using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Fondo decorativo de la pantalla de inicio de sesión: degradado índigo oscuro con una
/// constelación de puntos unidos por líneas tenues (siempre la misma).
/// </summary>
public sealed class ConstellationBackground : Control
{
    private static readonly Point[] Stars = MakeStars();

    private static Point[] MakeStars()
    {
        // Semilla fija: el dibujo no cambia entre arranques. Coordenadas relativas 0..1.
        var rnd = new Random(7);
        return Enumerable.Range(0, 34).Select(_ => new Point(rnd.NextDouble(), rnd.NextDouble())).ToArray();
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#1E1B4B"), 0), new GradientStop(Color.Parse("#312E81"), 1) },
        };
        ctx.FillRectangle(background, new Rect(size));

        var points = Stars.Select(p => new Point(p.X * size.Width, p.Y * size.Height)).ToArray();
        var line = new Pen(new SolidColorBrush(Color.Parse("#A5B4FC"), 0.18), 1);
        var near = Math.Min(size.Width, size.Height) * 0.22;
        for (var i = 0; i < points.Length; i++)
            for (var j = i + 1; j < points.Length; j++)
                if (Point.Distance(points[i], points[j]) < near)
                    ctx.DrawLine(line, points[i], points[j]);

        var star = new SolidColorBrush(Color.Parse("#E0E7FF"), 0.7);
        for (var i = 0; i < points.Length; i++)
            ctx.DrawEllipse(star, null, points[i], 1.2 + i % 3 * 0.6, 1.2 + i % 3 * 0.6);
    }
}
