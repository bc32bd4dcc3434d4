using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Media;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Iconos del rail como recursos vectoriales. Cada icono se construye en código
/// sobre un lienzo de 32×32: varios <c>GeometryDrawing</c> rellenos y/o trazados,
/// agrupados y encapsulados en un <c>DrawingImage</c>.
///
/// Se cachea: cada llamada después de la primera devuelve la misma instancia
/// (en vez de rearmar el árbol de geometrías).
/// </summary>
public static class NavIcons
{
    static readonly Dictionary<string, IImage> Cache = new();

    /// <summary>Devuelve el ícono para una clave nav - los específicos de
    /// pantalla (hoy, marcas, horarios, …) o los genéricos de
    /// <c>ActionIcons.Parts</c>. null si la clave no existe.</summary>
    public static IImage? Get(string key)
    {
        if (Cache.TryGetValue(key, out var hit)) return hit;

        var parts = key switch
        {
            "hoy"           => Today(),
            "marcas"        => WallClock(),
            "reportes"      => Report(),
            "empleados"     => People(),
            "enrolamiento"  => Fingerprint(),
            "horarios"      => Calendar(),
            "sitios"        => MapPin(),
            "relojes"       => Terminal(),
            "automatizacion"=> Gears(),
            "usuarios"      => Shield(),
            "bitacora"      => Book(),
            "ajustes"       => Sliders(),
            "salir"         => Door(),
            // Footer del rail:
            "idioma"        => Globe(),
            "tema"          => Palette(),
            // Resto compartido con las acciones globales:
            "licencia"      => ActionIcons.Parts("key"),
            _               => ActionIcons.Parts(key),
        };
        if (parts is null) return null;

        var group = new DrawingGroup();
        // Fondo transparente de 32×32 que fija el tamaño del lienzo.
        group.Children.Add(Fill("#00000000", R(0, 0, 32, 32, 0)));
        foreach (var p in parts) group.Children.Add(p);

        var img = new DrawingImage(group);
        Cache[key] = img;
        return img;
    }

    // ---------------------------------------------------------------
    // Helpers de Avalonia.Media.
    // ---------------------------------------------------------------

    internal static GeometryDrawing Fill(string color, Geometry g) =>
        new()
        {
            Brush = SolidColorBrush.Parse(color),
            Geometry = g,
        };

    internal static GeometryDrawing Line(string color, double width, Geometry g) =>
        new()
        {
            Pen = new Pen(SolidColorBrush.Parse(color), width, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round),
            Geometry = g,
        };

    internal static GeometryDrawing FillLine(string fill, string line, double width, Geometry g) =>
        new()
        {
            Brush = SolidColorBrush.Parse(fill),
            Pen = new Pen(SolidColorBrush.Parse(line), width, lineJoin: PenLineJoin.Round),
            Geometry = g,
        };

    internal static GeometryDrawing Grad(string top, string bottom, Geometry g) =>
        new()
        {
            Brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse(top), 0),
                    new GradientStop(Color.Parse(bottom), 1),
                },
            },
            Geometry = g,
        };

    internal static Geometry R(double x, double y, double w, double h, double r) =>
        new RectangleGeometry(new Rect(x, y, w, h), r, r);

    internal static Geometry E(double cx, double cy, double rx, double? ry = null) =>
        new EllipseGeometry(new Rect(cx - rx, cy - (ry ?? rx), rx * 2, (ry ?? rx) * 2));

    internal static Geometry P(string d) => Geometry.Parse(d);

    internal static GeometryDrawing Shadow(double w = 10) =>
        Fill("#30000000", E(16, 30, w, 1.3));

    internal static GeometryDrawing Shine(double cx = 11.5, double cy = 9, double rx = 5, double ry = 2.4) =>
        Fill("#40FFFFFF", E(cx, cy, rx, ry));

    internal static Geometry Gear(double cx, double cy, double outer, double inner, int teeth)
    {
        var sb = new StringBuilder();
        var step = 2 * Math.PI / teeth;
        for (var i = 0; i < teeth; i++)
        {
            var a0 = i * step;
            var angles = new[] { a0 - step * 0.30, a0 - step * 0.18, a0 + step * 0.18, a0 + step * 0.30 };
            var radii = new[] { inner, outer, outer, inner };
            for (var j = 0; j < 4; j++)
            {
                var x = cx + radii[j] * Math.Cos(angles[j]);
                var y = cy + radii[j] * Math.Sin(angles[j]);
                sb.Append(i == 0 && j == 0 ? "M " : "L ")
                  .Append(x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(',')
                  .Append(y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(' ');
            }
        }
        return P(sb.Append('Z').ToString());
    }

    // ---------------------------------------------------------------
    // Íconos — uno por clave nav. Cada icono combina una sombra al pie,
    // un cuerpo con gradiente vertical, brillo y un acento de color.
    // ---------------------------------------------------------------

    /// <summary>Horarios — hoja de calendario con cabecera roja degradada,
    /// anillos, cuadrícula del mes y una palomita roja.</summary>
    internal static Drawing[] Calendar() =>
    [
        Shadow(11),
        // Hoja clara.
        FillLine("#EEF1F5", "#C5CCD6", 0.6, P("M5 7a2 2 0 0 1 2-2h18a2 2 0 0 1 2 2v22a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2Z")),
        // Cabecera — degradado rojo + brillo alto.
        Grad("#F05252", "#C81E1E", P("M5 7a2 2 0 0 1 2-2h18a2 2 0 0 1 2 2v8H5Z")),
        Fill("#30FFFFFF", P("M6.5 5.4 A0.5 4 0 0 1 25.5 5.4")),
        // Cinta bajo la cabecera.
        Fill("#9B1C1C", R(4, 13.4, 24, 0.8, 0)),
        // Anillos.
        .. new[] { 9.2, 14.7, 20.2 }.SelectMany(x => new Drawing[]
        {
            Fill("#0F2744", R(x, 3.6, 2.6, 6.4, 1.3)),
            Fill("#5B7DB1", R(x + 0.5, 4.2, 0.8, 3.6, 0.4)),
        }),
        // Cuadrícula del mes — 3 filas × 4 celdas, sin la última celda.
        .. new[] { 16.4, 20.5, 24.6 }.SelectMany((y, row) =>
            new[] { 6.8, 11.2, 15.6, 20.0 }.Where((_, col) => !(row == 2 && col == 3))
                .SelectMany(x => new Drawing[]
                {
                    Fill("#2C4A7A", R(x, y, 3.4, 3, 0.6)),
                    Fill("#4C6FA8", R(x + 0.4, y + 0.3, 2.6, 0.8, 0.4)),
                })
        ),
        // Palomita roja.
        Line("#E02424", 1.9, P("M11.2 22.3 l3.2 3.2 6.8-6.8")),
        // Base.
        Fill("#AEB7C4", P("M9 29h14v0.8a1.6 1.6 0 0 1-1.6 1.6H10.6A1.6 1.6 0 0 1 9 29.8Z")),
        Fill("#D5DBE3", P("M9 29h14v0.6H9Z")),
    ];

    /// <summary>Marcas — reloj de pared con bisel azul degradado, esfera
    /// blanca, 12 marcas horarias, manecillas y segundero rojo.</summary>
    internal static Drawing[] WallClock() =>
    [
        // Sombra de la pared.
        Shadow(9),
        // Bisel con gradiente + esfera blanca.
        Grad("#2E4F80", "#152B4A", E(16, 15.5, 13)),
        FillLine("#FFFFFF", "#D6DEE8", 0.8, E(16, 15.5, 10.6)),
        // 12 marcas horarias: las de las 12/3/6/9 son más largas y gruesas.
        .. Enumerable.Range(0, 12).Select(i =>
        {
            var a = i * Math.PI / 6;
            var r = i % 3 == 0 ? 7.6 : 8.6;
            return Line(i % 3 == 0 ? "#1E3A5F" : "#94A3B8", i % 3 == 0 ? 1.4 : 0.8,
                P(FormattableString.Invariant($"M {16 + r * Math.Sin(a):0.##},{15.5 - r * Math.Cos(a):0.##} L {16 + 9.6 * Math.Sin(a):0.##},{15.5 - 9.6 * Math.Cos(a):0.##}")));
        }),
        // Manecillas — hora y minutos oscuras; segundero rojo.
        Line("#1E3A5F", 2.2, P("M16 15.5 L10.2 10.2")),
        Line("#1E3A5F", 1.6, P("M16 15.5 L11 19")),
        Line("#E02424", 0.9, P("M16 15.5 L19 11.8")),
        Fill("#E02424", E(16, 15.5, 1.4)),
        // Brillo alto del bisel.
        Shine(11.5, 9, 5, 2.4),
    ];

    /// <summary>Reportes — tablero blanco con cabecera, renglones y una
    /// gráfica de barras de colores con eje.</summary>
    internal static Drawing[] Report() => new Drawing[]
    {
        // Sombra del tablero.
        Shadow(9),
        // Tablero blanco con borde gris.
        FillLine("#FFFFFF", "#C5CCD6", 0.7, P("M5 6a2 2 0 0 1 2-2h18a2 2 0 0 1 2 2v21a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2Z")),
        Fill("#CBD5E1", P("M9.4 6.5A2.6 2.6 0 0 1 12 3.9h8a2.6 2.6 0 0 1 2.6 2.6v2.1H9.4Z")),
        Fill("#3B82F6", R(9, 6.5, 8, 1.8, 0.9)),
        Fill("#B6C2D2", R(9, 10, 11, 1.3, 0.65)),
        Fill("#B6C2D2", R(9, 12.6, 8, 1.3, 0.65)),
        // Barras — azul, verde y ámbar.
        Grad("#60A5FA", "#2563EB", R(9.2, 20, 3, 6, 0.6)),
        Grad("#34D399", "#059669", R(13.6, 16, 3, 10, 0.6)),
        Grad("#FBBF24", "#D97706", R(18, 18.5, 3, 7.5, 0.6)),
        // Eje + trazos rojos.
        Fill("#64748B", R(8.4, 26, 14.4, 0.8, 0.4)),
        Line("#EF4444", 1.2, P("M10 22V20M14.4 22V16M19 22V18.5")),
    };

    /// <summary>Empleados — credencial verde degradada con dos retratos
    /// y bandas.</summary>
    internal static Drawing[] People() => new Drawing[]
    {
        Shadow(11),
        // Cuerpo verde degradado.
        Grad("#34D399", "#059669", P("M8.4 5.4A2.6 2.6 0 0 1 11 2.8h10a2.6 2.6 0 0 1 2.6 2.6v19.8a2.6 2.6 0 0 1-2.6 2.6H11a2.6 2.6 0 0 1-2.6-2.6Z")),
        // Retrato del fondo.
        Fill("#F2C9A0", E(21.5, 12.5, 3.8)),
        Fill("#3F2A14", P("M18.6 8.4a3.4 3.4 0 0 1 6.6 1.23V10.2a3.4 3.4 0 0 1-6.6 0Z")),
        // Bandas.
        Grad("#60A5FA", "#1D4ED8", P("M13 8h9v3.4h-9Z")),
        Fill("#FFFFFF", P("M13 14h9v2.1h-9z M13 20h9v2.1h-9z")),
        // Retrato del frente.
        Fill("#F7D3B0", E(12, 12.6, 4.4)),
        Fill("#5B3A1E", P("M9.8 11.6A2.2 2.2 0 0 1 12 9.4a2.2 2.2 0 0 1 2.2 2.2v0.4A2.2 2.2 0 0 1 12 14.2a2.2 2.2 0 0 1-2.2-2.2Z")),
        // Brillo.
        Shine(10.5, 11, 1.6, 1),
    };

    /// <summary>Enrolamiento — placa violeta degradada con huella dactilar
    /// blanca y un indicador verde en la esquina.</summary>
    internal static Drawing[] Fingerprint() => new Drawing[]
    {
        Shadow(9),
        // Placa — violeta degradado + brillo.
        Grad("#A78BFA", "#6D28D9", R(4, 3.5, 23, 24, 6)),
        Fill("#2AFFFFFF", R(5, 4.5, 21, 8, 5)),
        // Rasgos de la huella.
        Line("#FFFFFF", 1.5, P("M12 32C16.5 32 21.5 27.9 21.5 21.7S19.4 14.8 12 13")),
        Line("#FFFFFF", 1.5, P("M8 32S5.6 28.1 5.6 21.7 9.1 18.2 12 17.1")),
        Line("#FFFFFF", 1.5, P("M12 12C7.8 14.8 5.5 19.3 10 23")),
        Line("#FFFFFF", 1.5, P("M18 15C13.9 12.5 10.3 20.8 10.3 30")),
        Line("#FFFFFF", 1.5, P("M25 21C25 18 21.5 15 18 14.5 13.6 12.3 13 16.6 19.1 18.9")),
        // Indicador verde.
        Fill("#16A34A", E(25, 25, 4.6)),
        Fill("#22C55E", E(25, 24.6, 4)),
        Line("#FFFFFF", 1.5, P("M25 24.1V26.1")),
    };

    /// <summary>Sitios — mapa verde con pin de ubicación rojo degradado,
    /// ojal blanco y brillo.</summary>
    internal static Drawing[] MapPin() => new Drawing[]
    {
        // Sombra.
        Shadow(11),
        // Mapa — base y solapa verdes.
        Fill("#A7F3D0", P("M27.6 7.0 25.5 3.2 .3 16.6 5.6 26.6 30.2 8.6Z")),
        Fill("#6EE7B7", P("M25.5 3.2 30.2 8.6 27.6 7.0Z")),
        Line("#FFFFFF", 1.4, P("M3.2 25.0l22.3-18.4")),
        Line("#93C5FD", 1.2, P("M6.4 18.2l13-10.9")),
        // Sombra del pin.
        Fill("#30000000", E(16, 21.2, 2.6, 0.8)),
        // Pin — gradiente rojo.
        Grad("#F87171", "#DC2626", P("M16 2.6A6.7 6.7 0 0 1 21.2 7.8C21.2 11.2 16 18.2 16 18.2S10.8 11.2 10.8 7.8 16 2.6 16 2.6Z")),
        // Ojal blanco + brillo.
        Fill("#FFFFFF", E(16, 9.4, 2.6)),
        Shine(13.6, 6, 1.8, 1.1),
    };

    /// <summary>Relojes — terminal slate degradada con pantalla azul
    /// (líneas de texto + brillo) e indicador verde.</summary>
    internal static Drawing[] Terminal() => new Drawing[]
    {
        Shadow(9),
        // Cuerpo — slate degradado.
        Grad("#475569", "#1E293B", R(7, 2.5, 18, 27, 4)),
        Fill("#334155", R(8.2, 3.7, 15.6, 24.6, 3.2)),
        // Pantalla — azul degradado + brillo alto.
        Grad("#7DD3FC", "#0284C7", R(10, 6, 12, 9, 1.6)),
        Fill("#E0F2FE", R(12, 8.4, 8, 1.8, 0.9)),
        Fill("#BAE6FD", R(12, 11.4, 5, 1.3, 0.6)),
        Fill("#30FFFFFF", R(10.4, 6.4, 11.2, 3.2, 1.4)),
        // Botón verde con cruz + LED.
        Fill("#0F172A", E(16, 22, 4.4)),
        Grad("#4ADE80", "#16A34A", E(16, 22, 3.6)),
        Line("#14532D", 0.8, P("M14.2 22H17.8")),
        Line("#14532D", 0.8, P("M16 20.2v3.6")),
        Fill("#22C55E", E(21.6, 17.4, 0.8)),
    };

    /// <summary>Automatización — engranaje grande ámbar degradado y uno
    /// pequeño slate abajo a la derecha.</summary>
    internal static Drawing[] Gears() => new Drawing[]
    {
        // Sombra.
        Shadow(10),
        // Grande — ámbar degradado + centro claro.
        Grad("#FCD34D", "#D97706", Gear(12.5, 13, 10, 7.6, 8)),
        Fill("#FFFBEB", E(12.5, 13, 3.4)),
        Fill("#B45309", E(12.5, 13, 1.6)),
        // Pequeño — slate degradado + brillo.
        Grad("#94A3B8", "#475569", Gear(23, 22.5, 6.6, 4.9, 7)),
        Fill("#F1F5F9", E(23, 22.5, 2.1)),
        Shine(10, 8.5, 3.5, 1.6),
    };

    /// <summary>Usuarios — escudo azul degradado con brillo y figura
    /// blanca al centro.</summary>
    internal static Drawing[] Shield() => new Drawing[]
    {
        Shadow(9),
        // Escudo — azul degradado + brillo.
        Grad("#3B82F6", "#1E40AF", P("M12.5 2L4.9 4.6v7.2a10 10 0 0 0 7.6 9.7 10 10 0 0 0 7.6-9.7V4.6Z")),
        Fill("#2AFFFFFF", P("M13.2 4l-2.8 1v7.2a10 10 0 0 0 5.6 9.2Z")),
        // Figura blanca central.
        Fill("#FFFFFF", E(16, 12.6, 3.3)),
        Fill("#FFFFFF", P("M14.4 15.8l-2.4-2.4 1.7-1.7 5.3 5.3a2.4 2.4 0 0 1-2.4 2.4l-3-3Zm7.2-5.2a2.4 2.4 0 0 0-2.4-2.4l-3 3a2.4 2.4 0 0 0 0 3.4l1.7 1.7Z")),
    };

    /// <summary>Bitácora — cuaderno con tapa café degradada, página crema,
    /// renglones y un acento rojo.</summary>
    internal static Drawing[] Book() =>
    [
        Shadow(9),
        // Tapa — degradado café.
        Grad("#B45309", "#78350F", R(6, 3.5, 20, 25, 2.5)),
        // Página crema.
        Fill("#FEF3C7", R(9.5, 5, 15, 22, 1.5)),
        // Borde inferior de la página.
        Fill("#F5E1A4", R(9.5, 24.5, 15, 2.5, 1)),
        // Lomo — café oscuro a la izquierda.
        Fill("#5C2A0A", R(6, 3.5, 3.6, 25, 1.5)),
        // 4 renglones.
        .. new[] { 10.0, 13.5, 17.0 }.Select(y => Fill("#D6A76A", R(12, y, 10, 1.2, 0.6))),
        Fill("#D6A76A", R(12, 20.5, 6, 1.2, 0.6)),
        // Acento rojo.
        Grad("#F87171", "#DC2626", P("M21 4l1.1 2.9 2.9 1.1-2.9 1.1L21 11.9l-1.1-2.8L17 8l2.9-1.1Z")),
    ];

    /// <summary>Ajustes — placa slate con tres controles deslizantes
    /// (azul / ámbar / verde) de botón blanco.</summary>
    internal static Drawing[] Sliders() =>
    [
        Shadow(10),
        // Placa — slate degradado + brillo.
        Grad("#64748B", "#334155", R(4, 4.5, 24, 23, 4.5)),
        Fill("#22FFFFFF", R(5, 5.5, 22, 7, 3.5)),
        // 3 controles — pista, tramo lleno y botón con borde blanco.
        .. new (double Y, double X, string C)[] { (10, 12, "#3B82F6"), (16, 20.5, "#F59E0B"), (22, 13.5, "#10B981") }.SelectMany(t => new Drawing[]
        {
            Fill("#CBD5E1", R(8, t.Y - 0.8, 16, 1.6, 0.8)),
            Fill(t.C,      R(8, t.Y - 0.8, t.X - 8, 1.6, 0.8)),
            FillLine(t.C,  "#FFFFFF", 1.1, E(t.X, t.Y, 2.6)),
        }),
    ];

    /// <summary>Salir — marco gris con hoja ámbar degradada, manija y
    /// flecha roja de salida.</summary>
    internal static Drawing[] Door() => new Drawing[]
    {
        Shadow(9),
        // Marco — gris claro.
        Fill("#CBD5E1", R(5, 3.5, 14, 25, 2)),
        // Hoja — ámbar degradado.
        Grad("#D97706", "#92400E", P("M19 3.5h11a2 2 0 0 1 2 2v25a2 2 0 0 1-2 2H19a2 2 0 0 1-2-2v-9.6h5.5v-15.8H19Z")),
        Fill("#FDE68A", E(13.6, 17.2, 0.9)),
        // Flecha de salida — roja.
        Line("#EF4444", 2.6, P("M28.4 16.5H18")),
        Line("#EF4444", 2.6, P("M24.7 12.6l3.8 3.9-3.8 3.9")),
    };

    /// <summary>Idioma — globo azul degradado con continentes verdes,
    /// meridianos y brillo. Va en el footer del rail.</summary>
    internal static Drawing[] Globe() => new Drawing[]
    {
        Shadow(9),
        // Globo — azul degradado.
        Grad("#42A5F5", "#1565C0", E(16, 15.5, 12.5)),
        // Continentes + meridianos blancos translúcidos.
        Fill("#43A047", P("M10.4 6.4L21.6 6.4C21.6 6.8 21.2 7.1 20.8 7.3L19.9 8.9C19.5 9.1 19.2 9.8 19.4 10.1L18.6 11.7C18.4 12.1 17.9 12.3 17.5 12.1L15.9 11.3C15.6 11.1 15.3 10.7 15.1 11.6L11.5 20.3C11.3 20.9 10.4 21.3 10.1 20.7L5.6 15.7C5.4 15.2 5.8 14.6 6.3 14.4L9.2 12.7Z")),
        Line("#A0FFFFFF", 0.9, P("M16 3C20.5 3 24.2 6.7 24.2 11.2s-3.7 8.2-8.2 8.2-8.2-3.7-8.2-8.2S11.5 3 16 3Z M5.8 15.2c4.7-1.6 9.4-1.6 14.1-1.1c4.6.4 9.1 1.4 13.3 2.5 M5.8 15.2c.7 5.4 5.2 9.6 10.5 9.6 M24.2 15.2c-.7 5.4-5.2 9.6-10.5 9.6 M16 3.7L13.6 19.2 M8.9 15.2c4.7-1.6 9.4-1.6 14.1-1.1c4.6.4 9.1 1.4 13.3 2.5")),
        // Brillo.
        Shine(11.5, 8.5, 4.5, 2.4),
    };

    /// <summary>Tema — paleta de pintor clara con puntos de color y brillo.
    /// Va en el footer del rail.</summary>
    internal static Drawing[] Palette() => new Drawing[]
    {
        Shadow(10),
        // Paleta clara.
        FillLine("#F7E7C6", "#C9A66B", 0.8, P("M3.6 14C3.6 13 4.5 12 5.8 12 9.6 12 13.4 12 16.2 12 19.7 7.9 24 5.7 27.3 5.2 28.4 7.9 26.7 11.7 25.5 14.5 26.3 17.4 24.6 19.5 20.2 19.6 18.7 20.6 17.5 22.6 15.8 23.4 13.2 24.6 10.7 23.9 7.3 22.2 4.6 21.1 3.6 18.6 3.6 16Z")),
        // Puntos de color.
        Fill("#EF4444", E(9, 14, 2.3)),
        Fill("#F59E0B", E(12, 8.5, 2.3)),
        Fill("#10B981", E(19, 7.8, 2.3)),
        Fill("#3B82F6", E(24, 12, 2.3)),
        Fill("#B08B55", E(10.5, 21, 2.2)),
        // Brillo.
        Shine(13, 6, 4, 1.4),
    };

    /// <summary>Hoy — pantalla sobre pie con las barras de la jornada y un
    /// indicador rojo.</summary>
    internal static Drawing[] Today() => new Drawing[]
    {
        Shadow(10),
        // Pie + base.
        Fill("#475569", P("M12 4.4h8a2 2 0 0 1 2 2v20.6a2 2 0 0 1-2 2h-8a2 2 0 0 1-2-2V6.4a2 2 0 0 1 2-2Z")),
        Fill("#334155", R(9, 26.6, 14, 1.8, 0.9)),
        // Pantalla — marco slate + fondo azul claro.
        Grad("#334155", "#0F172A", R(3, 4.5, 26, 18.5, 3)),
        Grad("#F0F9FF", "#BAE6FD", R(5, 6.5, 22, 14.5, 1.6)),
        // Barras de la jornada — azul / verde / ámbar.
        Grad("#60A5FA", "#2563EB", R(8, 13.5, 3, 5.5, 0.5)),
        Grad("#34D399", "#059669", R(12.5, 10.5, 3, 8.5, 0.5)),
        Grad("#FBBF24", "#D97706", R(17, 12.5, 3, 6.5, 0.5)),
        // Indicador rojo.
        Fill("#EF4444", E(23.6, 11, 2.8)),
        Fill("#FCA5A5", P("M22.6 9.4l2.1 2.3 2.1-2.3,0.7 0.5 -2.8 2.8-2.8-2.8Z")),
        Fill("#94A3B8", R(7, 19, 18, 0.7, 0.35)),
    };
}
