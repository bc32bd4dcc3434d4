using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Boceto de referencia (no es un mapa): el círculo de la geocerca junto al punto GPS del
/// evento y la precisión dibujada.
/// </summary>
public sealed class GeofenceSketch : Control
{
    private readonly PunchEvidence _e;
    private readonly Site? _site;

    public GeofenceSketch(PunchEvidence e, Site? site) { _e = e; _site = site; }

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        ctx.FillRectangle(new SolidColorBrush(Color.Parse("#EEF2F7")), new Rect(0, 0, w, h), 8);
        // Without both coordinates only the background is drawn, with no label.
        if (_e.Latitude is not (double lat) || _e.Longitude is not (double lon)) return;

        // Metros desde el sitio (o desde el propio punto si no hay sitio) → px; el radio y precisión mandan la escala.
        double dx = 0, dy = 0, r = 0;
        if (_site != null)
        {
            // Flat-earth approximation: a degree of longitude spans fewer metres away from the
            // equator, so it is scaled by the cosine of the site latitude. At 60° it is half.
            dx = (lon - _site.Longitude) * 111_320.0 * Math.Cos(_site.Latitude * Math.PI / 180.0);
            dy = (lat - _site.Latitude) * 110_540.0;
            r = _site.RadiusMeters;
        }
        double acc = _e.AccuracyMeters ?? 0;
        // Half-width in metres, never under 30, covering the fence or the point plus its accuracy,
        // with 25% margin. Radius 100 and a point 50 m off with accuracy 20 give 125 m.
        double extent = Math.Max(30, Math.Max(r, Math.Sqrt(dx * dx + dy * dy) + acc)) * 1.25;
        double scale = Math.Min(w, h) / 2.0 / extent;
        var c = new Point(w / 2, h / 2);

        var fence = Color.Parse("#7C3AED");
        if (_site != null)
        {
            ctx.DrawEllipse(new SolidColorBrush(fence, 0.12), new Pen(new SolidColorBrush(fence), 2, new DashStyle(new double[] { 4, 3 }, 0)), c, r * scale, r * scale);
            ctx.DrawEllipse(new SolidColorBrush(fence), null, c, 4, 4); // centro del sitio
        }

        // Screen y grows downward, so north is subtracted.
        var pt = new Point(c.X + dx * scale, c.Y - dy * scale);
        var blue = Color.Parse("#2563EB");
        if (acc > 0) ctx.DrawEllipse(new SolidColorBrush(blue, 0.15), new Pen(new SolidColorBrush(blue, 0.5), 1), pt, acc * scale, acc * scale);
        ctx.DrawEllipse(new SolidColorBrush(blue), new Pen(Brushes.White, 2), pt, 6, 6);

        var label = new FormattedText(_site == null ? L.T("Sin sitio asignado") : _site.Name, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Inter"), 12, new SolidColorBrush(Color.Parse("#334155")));
        ctx.DrawText(label, new Point(10, h - 22));
    }
}
