using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Convertidores reutilizables de las plantillas (booleanos a pincel, visibilidad, tamaños).</summary>
public static class Converters
{
    /// <summary>Tags visuales del tema.</summary>
    public enum TagKind { Neutral, Good, Bad, Warn, Info }

    /// <summary>Clasifica el texto de un estado en un grupo de color/forma: "Sí/Sin respuesta" → Good/Bad.</summary>
    public static TagKind KindOf(string? text)
    {
        // Null and whitespace-only text give Neutral. Matching ignores case through invariant
        // lowering.
        string t = (text ?? "").Trim().ToLowerInvariant();
        if (t.Length == 0) return TagKind.Neutral;
        string[] good = ["sí", "si", "yes", "ok", "correcto", "aprobado", "approved", "en línea", "online", "activo", "active", "éxito", "success", "listo"];
        string[] bad = ["no", "error", "rechazado", "rejected", "falló", "failed", "sin respuesta", "offline", "inactivo", "inactive", "fuera de línea"];
        string[] warn = ["pendiente", "pending", "comprobando", "checking"];
        // Order matters: good wins over bad, and bad over warn. These lists match the whole text
        // or a leading phrase followed by a space. So "sin respuesta del lector" is Bad, while
        // "nota" does not match "no".
        if (good.Any(g => t == g || t.StartsWith(g + " "))) return TagKind.Good;
        if (bad.Any(b => t == b || t.StartsWith(b + " "))) return TagKind.Bad;
        // Warn uses a bare prefix, so "pendientes" is also Warn. Anything left unmatched is Info.
        if (warn.Any(w => t.StartsWith(w))) return TagKind.Warn;
        return TagKind.Info;
    }

    /// <summary>Iniciales legibles de un nombre/apellido: "Juan Camilo Pérez" → "JC", "maria" → "MA".</summary>
    public static string Initials(string? name)
    {
        // Splits on space, hyphen, underscore and dot. An empty or separator-only name gives "?".
        var parts = (name ?? "").Split([' ', '-', '_', '.'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        char a = char.ToUpperInvariant(parts[0][0]);
        // The second part is used only if it starts with a letter. Otherwise the first part's
        // second character is used: "Juan 2" → "JU", and "a" → "A" after the trailing space is
        // trimmed.
        char b = parts.Length > 1 && char.IsLetter(parts[1][0]) ? char.ToUpperInvariant(parts[1][0])
               : parts[0].Length > 1 ? char.ToUpperInvariant(parts[0][1]) : ' ';
        return $"{a}{b}".Trim();
    }

    /// <summary>
    /// Pincel de alerta (rojo) si <c>true</c>; si no, no establece el valor para que mande el Style.
    /// </summary>
    public static readonly IValueConverter ErrorBrush = new FuncValueConverter<bool, object>(
        isError => isError ? Brushes.IndianRed : AvaloniaProperty.UnsetValue);

    /// <summary>
    /// Pincel de resaltado (ámbar translúcido) si <c>true</c>.
    /// </summary>
    public static readonly IValueConverter HighlightBrush = new FuncValueConverter<bool, object>(
        on => on
            ? new SolidColorBrush(Color.Parse("#40FFB300"))
            : AvaloniaProperty.UnsetValue);

    /// <summary>
    /// <c>true</c> cuando el valor es 0 — para mostrar "sin resultados".
    /// </summary>
    public static readonly IValueConverter IsZero = new FuncValueConverter<int, bool>(n => n == 0);

    /// <summary>Altura de barra (en px, mínimo 3) proporcional al valor fraccionario para sparkbars.</summary>
    public static readonly IValueConverter BarHeight = new FuncValueConverter<double, double>(
        v => Math.Max(3.0, v * 30.0));

    // ----- Tags (píldoras): fondos pasteles translúcidos y texto contrastante. -----
    private static readonly Dictionary<TagKind, (string Bg, string Fg)> TagColors = new()
    {
        [TagKind.Good]    = ("#2622C55E", "#15803D"),
        [TagKind.Bad]     = ("#26EF4444", "#B91C1C"),
        [TagKind.Warn]    = ("#2EF59E0B", "#B45309"),
        [TagKind.Info]    = ("#263B82F6", "#1D4ED8"),
        [TagKind.Neutral] = ("#1A94A3B8", "#475569"),
    };

    /// <summary>Fondo pastel del tag por tipo (el texto del estado define la clase).</summary>
    public static readonly IValueConverter TagBackground = new FuncValueConverter<string, IBrush>(
        s => SolidColorBrush.Parse(TagColors[KindOf(s)].Bg));

    /// <summary>Texto del tag con tono saturado.</summary>
    public static readonly IValueConverter TagForeground = new FuncValueConverter<string, IBrush>(s =>
    {
        // The theme is read each time the converter runs. With no current application it counts as
        // light.
        bool dark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        // Example: #15803D moves 55% toward 255 per channel, and the cast truncates: R 21+234*0.55
        // → 149, G 128+127*0.55 → 197, B 61+194*0.55 → 167.
        Color c = Color.Parse(TagColors[KindOf(s)].Fg);
        // En oscuro el tono de texto se aclara para mantener el contraste sobre el fondo translúcido.
        return new SolidColorBrush(dark
            ? Color.FromRgb((byte)(c.R + (255 - c.R) * 0.55), (byte)(c.G + (255 - c.G) * 0.55), (byte)(c.B + (255 - c.B) * 0.55))
            : c);
    });

    /// <summary>Avatar con iniciales derivadas del nombre ("Juan Pérez" → "JP").</summary>
    public static readonly IValueConverter InitialsOf = new FuncValueConverter<string, string>(Initials);

    // Paleta de avatares estable por persona (mismo color siempre para el mismo empleado).
    private static readonly string[] AvatarColors =
        ["#3B82F6", "#8B5CF6", "#0D9488", "#16A34A", "#EA580C", "#DB2777", "#0891B2", "#CA8A04", "#4F46E5", "#DC2626"];

    /// <summary>Color de avatar determinista a partir del nombre (color fijo por persona).</summary>
    public static readonly IValueConverter AvatarBrush = new FuncValueConverter<string, IBrush>(s =>
    {
        // A null name hashes to 0, giving the first colour. Example "Ab": 65, then 65*31+98 =
        // 2113, and 2113 % 10 = 3 → "#16A34A". Overflow wraps in the default unchecked context.
        int h = 0;
        foreach (char ch in s ?? "") h = h * 31 + ch;   // hash polinómico simple (32-bit, determinista)
        // El cast a uint evita índices negativos cuando el hash desborda.
        return SolidColorBrush.Parse(AvatarColors[(int)((uint)h % AvatarColors.Length)]);
    });
}
