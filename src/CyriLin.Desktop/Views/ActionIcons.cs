/*
 * Maps a string key to a freshly built array of Avalonia Drawing layers for an action icon. Parts
 * is a case-sensitive switch: several aliases share one builder, some keys reuse NavIcons builders
 * directly, and any other key, including different casing, yields null. Each builder defined here
 * composes its layers from NavIcons helpers, always starting with a NavIcons.Shadow entry and then
 * adding the body and detail shapes in array order. Every call allocates new drawings, so callers
 * never share instances between icons. Names lists the same 46 keys that Parts accepts, aliases
 * included, so a key added to one must also be added to the other.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Iconos de acción 3D (relieve / sensación de profundidad) — la misma convención visual que los
/// <see cref="NavIcons"/> del sidebar, así toda la UI queda con el mismo estilo: volumen dentro de cada icono
/// para guardar, agregar, borrar, editar, buscar y el resto de botones de acción/filtros.
/// </summary>
public static class ActionIcons
{
    /// <summary>Partes del icono para la clave indicada, o null si la clave no existe.</summary>
    public static Drawing[] Parts(string key) => key switch
    {
        "save" => Save(),
        "plus" => Plus(),
        "edit" => Edit(),
        "trash" => Trash(),
        "search" => Search(),
        "filter" => Filter(),
        "sync" or "refresh" => Refresh(),
        "excel" => Excel(),
        "filedown" or "pdf" => Pdf(),
        "print" => Print(),
        "mail" or "send" => Mail(),
        "download" => Arrow(down: true),
        "upload" => Arrow(down: false),
        "check" or "finish" or "accept" => Check(),
        "close" or "x" => Close(),
        "cancel" or "xcircle" => Cancel(),
        "next" => Chevron(right: true),
        "back" => Chevron(right: false),
        "authorize" => Authorize(),
        "wifi" => Wifi(),
        "fingerprint" => NavIcons.Fingerprint(),
        "card" => Card(),
        "face" => Face(),
        "import" => Import(),
        "calendar" => NavIcons.Calendar(),
        "clock" => NavIcons.WallClock(),
        "user" => User(minus: false),
        "userminus" => User(minus: true),
        "key" => Key(),
        "login" => Login(),
        "logout" => NavIcons.Door(),
        "file" => NavIcons.Report(),
        "map" => NavIcons.MapPin(),
        "phone" => Phone(),
        "alert" => Alert(),
        "stop" or "square" => Stop(),
        "globe" => NavIcons.Globe(),
        "database" => Database(),
        _ => null,
    };

    /// <summary>Disquete: cuerpo azul con relieve + persiana clara + etiqueta.</summary>
    private static Drawing[] Save() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Grad("#3B82F6", "#1D4ED8", NavIcons.R(4, 4, 24, 24, 3.5)),
        NavIcons.Fill("#E2E8F0", NavIcons.R(9, 4, 14, 9, 1.2)),
        NavIcons.Fill("#1E40AF", NavIcons.R(18, 5.5, 3, 6, 0.8)),
        NavIcons.Fill("#FFFFFF", NavIcons.R(8, 17, 16, 10, 1.5)),
        NavIcons.Fill("#93C5FD", NavIcons.R(10, 19.5, 12, 1.3, 0.6)),
        NavIcons.Fill("#93C5FD", NavIcons.R(10, 22.5, 9, 1.3, 0.6)),
    };

    /// <summary>Agregar: esfera índigo con "+" en relieve.</summary>
    private static Drawing[] Plus() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Grad("#818CF8", "#4F46E5", NavIcons.E(16, 15.5, 12.5)),
        NavIcons.Shine(),
        NavIcons.Fill("#FFFFFF", NavIcons.R(14.2, 8.5, 3.6, 14, 1.8)),
        NavIcons.Fill("#FFFFFF", NavIcons.R(9, 13.7, 14, 3.6, 1.8)),
    };

    /// <summary>Editar: lápiz dorado en relieve.</summary>
    private static Drawing[] Edit() => new Drawing[]
    {
        NavIcons.Shadow(8),
        NavIcons.Grad("#FCD34D", "#F59E0B", NavIcons.P("M 22,2 L 28,8 L 11,25 H 5 V 19 Z")),
        NavIcons.Fill("#FDE68A", NavIcons.P("M 22,2 L 28,8 L 25.5,10.5 L 19.5,4.5 Z")),
        NavIcons.Fill("#F87171", NavIcons.P("M 5,19 H 11 L 5,25 Z")),
        NavIcons.Fill("#475569", NavIcons.P("M 4,28 H 28 V 30.5 H 4 Z")),
    };

    /// <summary>Borrar: tacho rojo en relieve.</summary>
    private static Drawing[] Trash() => new Drawing[]
    {
        NavIcons.Shadow(8),
        NavIcons.Grad("#F87171", "#DC2626", NavIcons.P("M 8,11 H 24 V 28 A 2.5 2.5 0 0 1 21 31 H 11 A 2.5 2.5 0 0 1 8 28 Z")),
        NavIcons.Fill("#FECACA", NavIcons.R(12.2, 13, 1.8, 12, 0.9)),
        NavIcons.Fill("#FECACA", NavIcons.R(18, 13, 1.8, 12, 0.9)),
        NavIcons.Grad("#94A3B8", "#475569", NavIcons.R(5.5, 6.5, 21, 3.6, 1.8)),
        NavIcons.Fill("#64748B", NavIcons.R(12.5, 3.5, 7, 3.5, 1.2)),
    };

    /// <summary>Buscar: lupa en relieve.</summary>
    private static Drawing[] Search() => new Drawing[]
    {
        NavIcons.Shadow(8),
        NavIcons.Grad("#64748B", "#334155", NavIcons.P("M 22.5,21 L 29.5,28")),
        NavIcons.Grad("#60A5FA", "#2563EB", NavIcons.E(13, 13, 10)),
        NavIcons.Fill("#E0F2FE", NavIcons.E(13, 13, 7)),
        NavIcons.Fill("#BFDBFE", NavIcons.E(13, 14.5, 7, 5.5)),
        NavIcons.Shine(10.5, 9.5, 3, 1.8),
    };

    /// <summary>Filtro: abanico teal en relieve.</summary>
    private static Drawing[] Filter() => new Drawing[]
    {
        NavIcons.Shadow(8),
        NavIcons.Grad("#2DD4BF", "#0D9488", NavIcons.P("M 3,5 H 29 L 19.5,16.5 V 26 L 12.5,29 V 16.5 Z")),
        NavIcons.Fill("#99F6E4", NavIcons.P("M 3,5 H 29 L 27.2,7.6 Z")),
        NavIcons.Shine(11, 8.5, 4, 1.2),
    };

    /// <summary>Actualizar/Sincronizar: flechas de relieve.</summary>
    private static Drawing[] Refresh() => new Drawing[]
    {
        NavIcons.Shadow(8),
        NavIcons.Line("#0EA5E9", 3.4, NavIcons.P("M 25,17 A 9,9 0 1 1 21,9.5")),
        NavIcons.Fill("#0284C7", NavIcons.P("M 18.5,7 L 24.5,5.5 L 23.5,11 Z")),
        NavIcons.Fill("#38BDF8", NavIcons.E(16, 16, 2.4)),
    };

    /// <summary>Copiar para Excel: página blanca con tres filas y distintivo verde con X.</summary>
    private static Drawing[] Excel()
    {
        // A List is used here, rather than an array initializer like the other icons, because the
        // three table rows below are generated from a sequence and appended after the shadow and
        // the page.
        var p = new System.Collections.Generic.List<Drawing>
        {
            NavIcons.Shadow(),
            NavIcons.FillLine("#FFFFFF", "#CBD5E1", 0.7, NavIcons.R(10, 4, 19, 24, 2.5)),
        };
        // One green row is generated per y value, all at the same x (19) and with identical size
        // arguments, so only the vertical position changes. For example, y = 14.0 produces
        // NavIcons.R(19, 14, 7.5, 3, 0.6) for the middle row. Adding a fourth value to the array
        // adds a fourth row with no other change.
        p.AddRange(new[] { 9.0, 14.0, 19.0 }.Select(y => NavIcons.Fill("#BBF7D0", NavIcons.R(19, y, 7.5, 3, 0.6))));
        // The green badge is appended after the page and its rows, so it is later in the array and
        // follows them in layer order. Its rectangle starts at x = 3, left of the page's x = 10,
        // so the badge sits over the page's left edge.
        p.Add(NavIcons.Grad("#22C55E", "#15803D", NavIcons.R(3, 7.5, 17, 17, 2.5)));
        // The path holds two subpaths, each starting with M. The first runs from (9.4,16) to
        // (14.7,23) and the second from (14.7,16) to (9.4,23), so the two strokes cross to form
        // the X inside the badge. Using Line rather than Fill draws them as 2.4-wide white
        // strokes, not filled areas.
        p.Add(NavIcons.Line("#FFFFFF", 2.4, NavIcons.P("M 9.4,16 L 14.7,23 M 14.7,16 L 9.4,23")));
        // Converts to the Drawing[] that Parts returns. The result has seven entries: shadow,
        // page, three rows, badge and X.
        return p.ToArray();
    }

    /// <summary>Exportar PDF: documento rojo con relieve.</summary>
    private static Drawing[] Pdf() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.FillLine("#FFFFFF", "#CBD5E1", 0.7, NavIcons.P("M 9,4 H 19 L 25,10 V 28 H 9 Z")),
        NavIcons.Fill("#CBD5E1", NavIcons.P("M 19,4 L 25,10 H 21 a 2 2 0 0 1 -2 -2 Z")),
        NavIcons.Grad("#F87171", "#DC2626", NavIcons.R(3, 14, 18, 9, 2)),
        NavIcons.Fill("#FFFFFF", NavIcons.P("M 8.3,21.8 h 2.3 a 1.3,1.3 0 0 1 0,2.5 H 9.6 v 2.1 M 13.5,18.5 h 1.7 a 2.8,2.8 0 0 1 0,5.6 h -1.7 Z")),
        NavIcons.Line("#DC2626", 1.6, NavIcons.P("M 21.3,18.5 v 5.6 M 21.3,21.8 h 2.2")),
    };

    /// <summary>Imprimir: impresora con papel.</summary>
    private static Drawing[] Print() => new Drawing[]
    {
        NavIcons.Shadow(10),
        NavIcons.Fill("#FFFFFF", NavIcons.R(9, 3.5, 14, 9, 1)),
        NavIcons.Grad("#64748B", "#334155", NavIcons.R(3, 10.5, 26, 12.5, 3)),
        NavIcons.Fill("#22C55E", NavIcons.E(24.5, 14, 1.1)),
        NavIcons.FillLine("#FFFFFF", "#CBD5E1", 0.6, NavIcons.R(8.5, 18, 15, 10.5, 1)),
        NavIcons.Fill("#93C5FD", NavIcons.R(11, 21, 10, 1.2, 0.6)),
        NavIcons.Fill("#93C5FD", NavIcons.R(11, 24, 7, 1.2, 0.6)),
    };

    /// <summary>Enviar (correo): sobre dorado con solapa en relieve.</summary>
    private static Drawing[] Mail() => new Drawing[]
    {
        NavIcons.Shadow(10),
        NavIcons.Grad("#FBBF24", "#D97706", NavIcons.R(3, 7, 26, 19, 3)),
        NavIcons.Fill("#FDE68A", NavIcons.P("M 3,9.6 16,19.2 29,9.6 Z")),
        NavIcons.Fill("#FFFBEB", NavIcons.P("M 3,7.5 16,16.8 29,7.5 Z")),
    };

    /// <summary>Descargar: bandeja teal con flecha 3D hacia abajo (down) o Subir: flecha violeta hacia arriba (up).</summary>
    private static Drawing[] Arrow(bool down) => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Grad("#2DD4BF", "#0F766E", NavIcons.R(4, 22, 24, 6, 2.5)),
        NavIcons.Fill("#99F6E4", NavIcons.R(6, 23.2, 20, 1.2, 0.6)),
        NavIcons.Grad(down ? "#38BDF8" : "#A78BFA", down ? "#0284C7" : "#7C3AED",
            NavIcons.P(down ? "M 13,3 H 19 V 11 H 24 L 16,20 L 8,11 H 13 Z" : "M 13,20 H 19 V 12 H 24 L 16,3 L 8,12 H 13 Z")),
    };

    /// <summary>Confirmar: esfera verde con tilde.</summary>
    private static Drawing[] Check() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Grad("#4ADE80", "#16A34A", NavIcons.E(16, 15.5, 12.5)),
        NavIcons.Shine(),
        NavIcons.Line("#FFFFFF", 3.4, NavIcons.P("M 9.9,16.2 L 14.4,20.3 L 22.2,11")),
    };

    /// <summary>Cerrar: esfera gris con X.</summary>
    private static Drawing[] Close() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Grad("#94A3B8", "#475569", NavIcons.E(16, 15.5, 12.5)),
        NavIcons.Shine(),
        NavIcons.Line("#FFFFFF", 3.2, NavIcons.P("M 12,12 L 20,20 M 20,12 L 12,20")),
    };

    /// <summary>Cancelar: esfera roja con X.</summary>
    private static Drawing[] Cancel() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Grad("#F87171", "#DC2626", NavIcons.E(16, 15.5, 12.5)),
        NavIcons.Shine(),
        NavIcons.Line("#FFFFFF", 3.2, NavIcons.P("M 12,12 L 20,20 M 20,12 L 12,20")),
    };

    /// <summary>Next (→) / Back (←).</summary>
    private static Drawing[] Chevron(bool right) => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Grad("#60A5FA", "#2563EB", NavIcons.E(16, 15.5, 12.5)),
        NavIcons.Shine(),
        NavIcons.Line("#FFFFFF", 3.4, NavIcons.P(right ? "M 13.5,9 L 20,15.5 L 13.5,22 M 9,15.5 H 19" : "M 18.5,9 L 12,15.5 L 18.5,22 M 23,15.5 H 13")),
    };

    /// <summary>Autorizar: documento con sello de verificación verde.</summary>
    private static Drawing[] Authorize() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.FillLine("#FFFFFF", "#CBD5E1", 0.7, NavIcons.R(5, 3, 18, 24, 2)),
        NavIcons.Fill("#CBD5E1", NavIcons.R(8, 8, 12, 1.4, 0.7)),
        NavIcons.Fill("#CBD5E1", NavIcons.R(8, 11.5, 9, 1.4, 0.7)),
        NavIcons.Grad("#4ADE80", "#16A34A", NavIcons.E(22, 21, 7.5)),
        NavIcons.Line("#FFFFFF", 2.6, NavIcons.P("M 18.6,20.7 L 21.5,23.5 L 26,18.4")),
    };

    /// <summary>Probar conexión: señal Wi-Fi azul con punto verde.</summary>
    private static Drawing[] Wifi() => new Drawing[]
    {
        NavIcons.Shadow(8),
        NavIcons.Line("#06B6D4", 3, NavIcons.P("M 7.8,11.8 A 14 14 0 0 1 24.2,11.8")),
        NavIcons.Line("#0891B2", 3, NavIcons.P("M 11.2,16 A 9 9 0 0 1 20.8,16")),
        NavIcons.Line("#0E7490", 3, NavIcons.P("M 14.2,20 A 4.5 4.5 0 0 1 17.8,20")),
        NavIcons.Fill("#22C55E", NavIcons.E(16, 26, 2.4)),
    };

    /// <summary>Tarjeta: tarjeta violeta con chip dorado y banda.</summary>
    private static Drawing[] Card() => new Drawing[]
    {
        NavIcons.Shadow(10),
        NavIcons.Grad("#A78BFA", "#6D28D9", NavIcons.R(3, 7, 26, 18, 3)),
        NavIcons.Fill("#4C1D95", NavIcons.R(3, 11, 26, 3.4, 0)),
        NavIcons.Fill("#FCD34D", NavIcons.R(6.5, 17, 6, 4.5, 1)),
        NavIcons.Fill("#DDD6FE", NavIcons.R(15, 18.5, 10, 1.4, 0.7)),
        NavIcons.Shine(10, 8.8, 5, 1.2),
    };

    /// <summary>Rostro: cara 3D con ojos y sonrisa.</summary>
    private static Drawing[] Face() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Grad("#FCD9B6", "#F2B98A", NavIcons.E(16, 15, 11.5)),
        NavIcons.Fill("#5B3A1E", NavIcons.P("M 4.7,14.5 C 6,7 26,7 27.3,14.5 C 23,11.6 9,11.6 4.7,14.5 Z")),
        NavIcons.Fill("#1E293B", NavIcons.E(12, 15, 1.4)),
        NavIcons.Fill("#1E293B", NavIcons.E(20, 15, 1.4)),
        NavIcons.Line("#B45309", 1.6, NavIcons.P("M 12,19.6 Q 16,22.2 20,19.6")),
        NavIcons.Line("#3B82F6", 1.8, NavIcons.P("M 18,7 L 24,11")),
    };

    /// <summary>Importar: carpeta abierta con flecha azul.</summary>
    private static Drawing[] Import() => new Drawing[]
    {
        NavIcons.Shadow(10),
        NavIcons.Grad("#FCD34D", "#D97706", NavIcons.P("M 3,13 H 12 L 15,16 H 29 L 26.5,27.5 H 5.5 Z")),
        NavIcons.Fill("#FDE68A", NavIcons.R(3, 12, 26, 2, 0)),
        NavIcons.Grad("#60A5FA", "#2563EB", NavIcons.P("M 13,3 H 19 V 11 H 24 L 16,19.5 L 8,11 H 13 Z")),
    };

    /// <summary>Usuario / Usuario quitar.</summary>
    private static Drawing[] User(bool minus)
    {
        // The four base layers shared by "user" and "userminus" are the shadow, the blue shoulders
        // path, the skin-toned head ellipse and the dark hair path. A List is used because the
        // minus variant appends more layers after them.
        var p = new System.Collections.Generic.List<Drawing>
        {
            NavIcons.Shadow(),
            NavIcons.Grad("#60A5FA", "#1D4ED8", NavIcons.P("M 5.5,28.5 c 0,-6 4.7,-10.4 10.5,-10.4 s 10.5,4.4 10.5,10.4 Z")),
            NavIcons.Fill("#F7D3B0", NavIcons.E(16, 11.5, 6)),
            NavIcons.Fill("#5B3A1E", NavIcons.P("M 10.2,10.5 C 11.2,6.5 21.2,5.8 22.7,10.9 A 8.3 8.3 0 0 1 10.2,10.5 Z")),
        };
        // When minus is true, this appends a red circle centred at (25,7) and then a white bar
        // drawn over it, forming a minus badge at the upper right. The array grows from four
        // layers to six. When minus is false, Array.Empty supplies a shared zero-length array, so
        // AddRange adds nothing and no new array is allocated. The badge comes last so that, in
        // array order, it follows the head and hair it overlaps.
        p.AddRange(minus ? new Drawing[] { NavIcons.Fill("#EF4444", NavIcons.E(25, 7, 5)), NavIcons.Fill("#FFFFFF", NavIcons.R(22, 6, 6, 2, 1)) } : Array.Empty<Drawing>());
        // Returns four layers for "user" and six for "userminus". A new array is created on each
        // call.
        return p.ToArray();
    }

    /// <summary>Llave dorada con relieve.</summary>
    private static Drawing[] Key() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Grad("#FCD34D", "#D97706", NavIcons.E(10.5, 12.5, 7.5)),
        NavIcons.Fill("#FFFBEB", NavIcons.E(9, 11, 2.4)),
        NavIcons.Grad("#FBBF24", "#B45309", NavIcons.P("M 18,10.6 L 26.6,2 h 2.8 V 4.8 L 24.6,9.1 H 22 V 11.7 H 19.3 V 10.6 Z")),
    };

    /// <summary>Entrada: flecha verde hacia la puerta.</summary>
    private static Drawing[] Login() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Fill("#CBD5E1", NavIcons.R(13, 3.5, 14, 25, 2)),
        NavIcons.Grad("#34D399", "#047857", NavIcons.P("M 3,12 H 17.5 v -3 l 5.8,5.8 -5.8,5.8 v -3 H 3 Z")),
        NavIcons.Fill("#FDE68A", NavIcons.E(18.4, 17.2, 0.9)),
        NavIcons.Line("#2563EB", 2.6, NavIcons.P("M 22.5,9.5 a 5 5 0 0 1 0,7")),
        NavIcons.Line("#2563EB", 2.6, NavIcons.P("M 25.5,6.5 a 8.6 8.6 0 0 1 0,13")),
    };

    /// <summary>Celular / app móvil: teléfono con relieve.</summary>
    private static Drawing[] Phone() => new Drawing[]
    {
        NavIcons.Shadow(8),
        NavIcons.Grad("#475569", "#1E293B", NavIcons.R(9, 2.5, 14, 27, 3)),
        NavIcons.Grad("#7DD3FC", "#0284C7", NavIcons.R(10.5, 5.5, 11, 19, 1.2)),
        NavIcons.Fill("#94A3B8", NavIcons.E(16, 27, 1)),
        NavIcons.Fill("#30FFFFFF", NavIcons.R(11, 6, 10, 6, 1)),
    };

    /// <summary>Alerta: triángulo ámbar con exclamación.</summary>
    private static Drawing[] Alert() => new Drawing[]
    {
        NavIcons.Shadow(10),
        NavIcons.Grad("#FCD34D", "#F59E0B", NavIcons.P("M 16,4.5 L 29,27.2 H 3 Z")),
        NavIcons.Fill("#78350F", NavIcons.R(14.6, 11, 2.8, 9.5, 1.4)),
        NavIcons.Fill("#78350F", NavIcons.E(16, 24, 1.6)),
    };

    /// <summary>Base de datos: tres discos apilados teal.</summary>
    private static Drawing[] Database()
    {
        // The list starts with just the shadow, so the shadow comes before every disk layer. The
        // disks, and then the shine, are appended in the steps below.
        var p = new System.Collections.Generic.List<Drawing>
        {
            NavIcons.Shadow(),
        };
        // Each y value in the array becomes one disk made of three layers: a side band path, an
        // ellipse for the top face, and a small white dot. SelectMany flattens these into a single
        // sequence, keeping the order in which the y values are listed. Because the order is 22,
        // 15.5, 9, the lowest disk is emitted first and the upper disks follow it. Index i == 2
        // corresponds to y = 9, the top disk, which gets lighter colours for both the band and the
        // face. FormattableString.Invariant formats the numbers with a period as the decimal
        // separator whatever the current culture. Under a culture such as Spanish, 15.5 would
        // otherwise become "15,5", which the path syntax would read as two separate numbers.
        // Example for y = 15.5: the path becomes "M 5,15.5 V 21 A 11,3.6 0 0 0 27,21 V 15.5 Z",
        // with the face ellipse at (16,15.5) and the dot at (22,19.1).
        p.AddRange(new[] { 22.0, 15.5, 9.0 }.SelectMany((y, i) => new Drawing[]
        {
            NavIcons.Grad(i == 2 ? "#5EEAD4" : "#2DD4BF", "#0F766E", NavIcons.P(FormattableString.Invariant($"M 5,{y} V {y + 5.5} A 11,3.6 0 0 0 27,{y + 5.5} V {y} Z"))),
            NavIcons.Fill(i == 2 ? "#CCFBF1" : "#99F6E4", NavIcons.E(16, y, 11, 3.6)),
            NavIcons.Fill("#FFFFFF", NavIcons.E(22, y + 3.6, 1, 0.8)),
        }));
        // The shine is appended after all three disks, so it is the final layer. Its coordinates
        // (12, 8.4) place it near the face of the top disk at y = 9.
        p.Add(NavIcons.Shine(12, 8.4, 4, 1));
        // The result has eleven entries: one shadow, nine disk layers (three disks with three
        // layers each) and one shine.
        return p.ToArray();
    }

    /// <summary>Detener (stop): esfera ambar con cuadrado en relieve.</summary>
    private static Drawing[] Stop() => new Drawing[]
    {
        NavIcons.Shadow(),
        NavIcons.Grad("#FBBF24", "#D97706", NavIcons.E(16, 15.5, 12.5)),
        NavIcons.Shine(),
        NavIcons.Fill("#FFFFFF", NavIcons.R(11, 10.5, 10, 10, 2)),
    };

    /// <summary>Claves reconocidas por <see cref="Parts"/>.</summary>
    public static readonly string[] Names =
    {
        "save", "plus", "edit", "trash", "search", "filter", "refresh", "excel", "filedown", "pdf", "print",
        "mail", "download", "upload", "sync", "check", "accept", "x", "close", "xcircle", "cancel", "next",
        "back", "finish", "authorize", "wifi", "fingerprint", "card", "face", "import", "calendar", "clock",
        "user", "userminus", "key", "login", "logout", "send", "file", "map", "phone", "alert", "square",
        "stop", "globe", "database",
    };
}
