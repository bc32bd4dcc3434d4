using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Una apariencia prearmada que recolorea la IU por completo.</summary>
public sealed record Skin(string Key, string Name, string Sidebar, string Accent, bool Dark = false)
{
    /// <summary>Color del panel lateral que identifica la empresa.</summary>
    public IBrush SidebarBrush { get; } = SolidColorBrush.Parse(Sidebar);

    /// <summary>Color de acento (botón principal, íconos, guías).</summary>
    public IBrush AccentBrush { get; } = SolidColorBrush.Parse(Accent);
}

/// <summary>
/// Recolorea la aplicación en caliente cambiando los recursos dinámicos
/// (colores, pinceles) que todas las vistas consultan. Las apariencias son
/// independientes por computador y se recuerdan entre sesiones.
/// </summary>
public static class SkinService
{
    /// <summary>Archivo donde se guarda la configuración, por computador.</summary>
    private static string SettingsFile => Path.Combine(SettingsDirectory, "ui.json");

    /// <summary>
    /// Carpeta de configuración de la IU. Por defecto la del usuario; la aplicación
    /// puede ajustarla a otra ubicación.
    /// </summary>
    public static string SettingsDirectory { get; set; } = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "CyriLin");

    /// <summary>Catálogo de aspectos disponibles, de claros a oscuros.</summary>
    public static IReadOnlyList<Skin> All { get; } =
    [
        new("clasico",      "Clásico",               "#1E2A3B", "#0078D4"),
        new("oceano",       "Océano",                "#0B3954", "#1B98E0"),
        new("esmeralda",    "Esmeralda",             "#0F3D2E", "#10B981"),
        new("turquesa",     "Turquesa",              "#073B3A", "#0D9488"),
        new("lavanda",      "Lavanda",               "#2D2142", "#8B5CF6"),
        new("vino",         "Vino",                  "#3B0D1E", "#C0264B"),
        new("atardecer",    "Atardecer",             "#3A1F0F", "#E8772E"),
        new("grafito",      "Grafito",               "#2B2B2B", "#4B5563"),
        new("noche",        "Noche (oscuro)",        "#0B1220", "#3B82F6", Dark: true),
        new("medianoche",   "Medianoche (oscuro)",   "#140B26", "#A78BFA", Dark: true),
    ];

    /// <summary>
    /// An unknown, missing or unreadable saved key falls back to the first catalog entry.
    /// </summary>
    public static Skin LoadSaved() =>
        All.FirstOrDefault(s => s.Key == ReadSetting("skin")) ?? All[0];

    public static void Save(Skin skin) => WriteSetting("skin", skin.Key);

    // ---- almacén de configuración de la IU ----

    public static string? ReadSetting(string name)
    {
        // Any read or parse failure yields null for every name. This includes a JSON value that is
        // not a string.
        try
        {
            if (File.Exists(SettingsFile))
            {
                var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFile));
                return values?.GetValueOrDefault(name);
            }
        }
        catch { /* configuración ilegible: se usan los valores por defecto */ }
        return null;
    }

    /// <summary>
    /// This is a read-modify-write, so other keys survive. If the existing file cannot be parsed,
    /// it is overwritten with just this key. Failures are swallowed, so the choice is simply not
    /// remembered.
    /// </summary>
    public static void WriteSetting(string name, string? value)
    {
        try
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(SettingsFile))
            {
                try { values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFile)) ?? new(); }
                catch { /* configuración ilegible: se reinicia */ }
            }
            values[name] = value!;
            // The folder may not exist on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(values));
        }
        catch { /* configuración de interfaz no crítica: se ignora */ }
    }

    public static void Apply(Skin skin)
    {
        var app = Avalonia.Application.Current;
        // Without a running application there are no resources to replace, so the call does
        // nothing.
        if (app is null) return;

        var sidebar = Avalonia.Media.Color.Parse(skin.Sidebar);
        var accent = Avalonia.Media.Color.Parse(skin.Accent);
        // Replacing entries in the application dictionary makes every DynamicResource lookup pick
        // up the new value. That is what recolours open views live.
        var r = (IDictionary<object, object?>)app.Resources;

        r["SidebarBackground"] = new SolidColorBrush(sidebar);
        // Sidebar states lighten the sidebar colour toward white: 10%, 17% and 22%, plus 70% for
        // subtitles. Example: #1E2A3B at 10% gives #343F4E.
        r["SidebarHover"] = new SolidColorBrush(Mix(sidebar, Avalonia.Media.Colors.White, 0.10));
        r["SidebarSelected"] = new SolidColorBrush(Mix(sidebar, Avalonia.Media.Colors.White, 0.17));
        r["SidebarSelectedHover"] = new SolidColorBrush(Mix(sidebar, Avalonia.Media.Colors.White, 0.22));
        r["SidebarSubtitle"] = new SolidColorBrush(Mix(sidebar, Avalonia.Media.Colors.White, 0.70));
        r["SidebarIndicator"] = new SolidColorBrush(Mix(accent, Avalonia.Media.Colors.White, 0.25));
        r["SidebarGradient"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.3, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Mix(sidebar, Avalonia.Media.Colors.White, 0.08), 0),
                new GradientStop(Mix(sidebar, Avalonia.Media.Colors.Black, 0.25), 1),
            },
        };
        // This is fixed translucent white, independent of the skin, so cards lighten any sidebar.
        // Alpha 20 and 40 are about 8% and 16%.
        r["SidebarCard"] = new SolidColorBrush(Avalonia.Media.Color.FromArgb(20, 255, 255, 255));
        r["SidebarCardBorder"] = new SolidColorBrush(Avalonia.Media.Color.FromArgb(40, 255, 255, 255));
        r["SidebarCardHover"] = new SolidColorBrush(Avalonia.Media.Color.FromArgb(40, 255, 255, 255));
        // This must stay the same formula as Interactive in Palette.
        r["SidebarActive"] = new SolidColorBrush(AccentForWhiteText(Mix(accent, sidebar, 0.35)));

        // These keys take Color values, not brushes. The Light and Dark steps move 15, 30 and 45%
        // toward white or black.
        r["SystemAccentColor"] = accent;
        r["SystemAccentColorLight1"] = Mix(accent, Avalonia.Media.Colors.White, 0.15);
        r["SystemAccentColorLight2"] = Mix(accent, Avalonia.Media.Colors.White, 0.30);
        r["SystemAccentColorLight3"] = Mix(accent, Avalonia.Media.Colors.White, 0.45);
        r["SystemAccentColorDark1"] = Mix(accent, Avalonia.Media.Colors.Black, 0.15);
        r["SystemAccentColorDark2"] = Mix(accent, Avalonia.Media.Colors.Black, 0.30);
        r["SystemAccentColorDark3"] = Mix(accent, Avalonia.Media.Colors.Black, 0.45);
        // El acento también llena los botones primarios, donde el texto es blanco:
        // si es demasiado claro el contraste no alcanza y se oscurece hasta pasarlo.
        var buttons = AccentForWhiteText(accent);
        r["AccentButtonBackground"] = new SolidColorBrush(buttons);
        // These derive from the already adjusted colour. Mixing toward black only lowers
        // luminance, so hover and pressed keep at least 4.5:1 against white.
        r["AccentButtonBackgroundPointerOver"] = new SolidColorBrush(Mix(buttons, Avalonia.Media.Colors.Black, 0.12));
        r["AccentButtonBackgroundPressed"] = new SolidColorBrush(Mix(buttons, Avalonia.Media.Colors.Black, 0.22));
        // White text is the premise AccentForWhiteText darkens for.
        r["AccentButtonForeground"] = new SolidColorBrush(Avalonia.Media.Colors.White);


        r["AccentButtonForegroundPointerOver"] = new SolidColorBrush(Avalonia.Media.Colors.White);

        var dark = skin.Dark;
        // Only sidebar and accent vary per skin. The content area uses one fixed light or dark
        // palette, chosen by the Dark flag.
        r["ContentBackground"] = new SolidColorBrush(dark ? Avalonia.Media.Color.Parse("#0E131B") : Avalonia.Media.Color.Parse("#F4F6FA"));
        r["CardBackground"] = new SolidColorBrush(dark ? Avalonia.Media.Color.Parse("#1A2230") : Avalonia.Media.Colors.White);
        r["CardBorder"] = new SolidColorBrush(dark ? Avalonia.Media.Color.Parse("#2A3444") : Avalonia.Media.Color.Parse("#E3E8EF"));
        r["TableHeaderBackground"] = new SolidColorBrush(dark ? Avalonia.Media.Color.Parse("#222C3B") : Avalonia.Media.Color.Parse("#EEF2F7"));
        r["TableRowAlternate"] = new SolidColorBrush(dark ? Avalonia.Media.Color.Parse("#1E2635") : Avalonia.Media.Color.Parse("#F1F4F9"));
        r["MutedText"] = new SolidColorBrush(dark ? Avalonia.Media.Color.Parse("#A7B0BE") : Avalonia.Media.Color.Parse("#5B6576"));
        r["SoftBackground"] = new SolidColorBrush(dark ? Avalonia.Media.Color.FromArgb(40, 255, 255, 255) : Avalonia.Media.Color.FromArgb(18, 15, 23, 42));
        r["SoftBackgroundHover"] = new SolidColorBrush(dark ? Avalonia.Media.Color.FromArgb(64, 255, 255, 255) : Avalonia.Media.Color.FromArgb(34, 15, 23, 42));
        r["DangerSoftBackground"] = new SolidColorBrush(dark ? Avalonia.Media.Color.FromArgb(46, 239, 68, 68) : Avalonia.Media.Color.Parse("#FEF2F2"));
        r["DangerSoftBackgroundHover"] = new SolidColorBrush(dark ? Avalonia.Media.Color.FromArgb(76, 239, 68, 68) : Avalonia.Media.Color.Parse("#FEE2E2"));
        r["DangerBorder"] = new SolidColorBrush(dark ? Avalonia.Media.Color.FromArgb(120, 248, 113, 113) : Avalonia.Media.Color.Parse("#FCA5A5"));
        r["DangerText"] = new SolidColorBrush(dark ? Avalonia.Media.Color.Parse("#FCA5A5") : Avalonia.Media.Color.Parse("#B91C1C"));

        // This switches the theme's built-in light or dark resources to match the skin.
        app.RequestedThemeVariant = skin.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    /// <summary>
    /// Contraste (relación 1:1 a 21:1, WCAG 2.1) entre dos colores. Los
    /// controles y filas activos pintan el acento de fondo BAJO el texto
    /// blanco de la barra lateral: con apariencias claras —o acentos claros,
    /// como turquesa u océano— el contraste cae bajo lo legible.
    /// </summary>
    public static double Contrast(Avalonia.Media.Color a, Avalonia.Media.Color b)
    {
        // Relative luminance: each sRGB channel is linearised (Ch) and then weighted. The ratio is
        // symmetric: 1:1 for equal colours and 21:1 for black on white, (1 + 0.05) / (0 + 0.05).
        static double L(Avalonia.Media.Color c) => 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
        static double Ch(byte v) { var s = v / 255.0; return s <= 0.03928 ? s / 12.92 : System.Math.Pow((s + 0.055) / 1.055, 2.4); }
        var (la, lb) = (L(a), L(b));
        return (System.Math.Max(la, lb) + 0.05) / (System.Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// Paleta de la barra lateral según la apariencia (color de la pastilla
    /// activa, subtítulos e ícono de actualización), con el mismo rigor de
    /// contraste de SkinService.Apply.
    /// Reutiliza AccentForWhiteText (contraste AA 4.5:1): una sola fuente de
    /// verdad; los botones y el ícono de Actualizar heredan de ahí.
    /// </summary>
    public static (Avalonia.Media.Color Sidebar, Avalonia.Media.Color Interactive,
        Avalonia.Media.Color Subtitle, Avalonia.Media.Color UpdateButton) Palette(Skin skin)
    {
        var sidebar = Avalonia.Media.Color.Parse(skin.Sidebar);
        var accent = Avalonia.Media.Color.Parse(skin.Accent);
        // This is the same colour as the SidebarActive brush in Apply, so change both together.
        var interactive = AccentForWhiteText(Mix(accent, sidebar, 0.35));
        // Subtitle matches SidebarSubtitle, and UpdateButton matches AccentButtonBackground.
        return (sidebar, interactive, Mix(sidebar, Avalonia.Media.Colors.White, 0.70), AccentForWhiteText(accent));
    }

    /// <summary>
    /// Oscurece el acento hasta que el texto blanco sobre él cumpla el
    /// contraste mínimo AA (4.5:1) — legibilidad por encima del tono exacto.
    /// </summary>
    public static Avalonia.Media.Color AccentForWhiteText(Avalonia.Media.Color accent)
    {
        var fondo = accent;
        // Each step mixes the original accent toward black in 5% increments, not the previous
        // result. The cap is never reached: even pure white passes 4.5:1 at 55% black (#727272,
        // about 4.8:1). An accent that already passes is returned unchanged.
        for (var t = 0.05; Contrast(fondo, Avalonia.Media.Colors.White) < 4.5 && t <= 0.8;
             fondo = Mix(accent, Avalonia.Media.Colors.Black, t), t += 0.05)
        {
        }
        return fondo;
    }

    /// <summary>
    /// This is linear interpolation per channel: t = 0 gives a, t = 1 gives b. The cast truncates,
    /// and alpha is dropped, so the result is always opaque.
    /// </summary>
    private static Avalonia.Media.Color Mix(Avalonia.Media.Color a, Avalonia.Media.Color b, double t) =>
        Avalonia.Media.Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
}
