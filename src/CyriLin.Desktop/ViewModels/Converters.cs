using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Value converters referenced from XAML as static properties.</summary>
public static class Converters
{
    // ---- health-tag background / foreground: "ok" | "bad" | "warn" ----

    /// <summary>Soft pastel chip BG per severity. Green #e3f8e6 / blue #e3edf8 / amber #fdf0d9 / red #fdecec.</summary>
    public static IValueConverter TagBackground { get; } = new FuncValueConverter<string?, IBrush>(v => v switch
    {
        "ok"   => new SolidColorBrush(Color.FromRgb(0xe3, 0xf8, 0xe6)),
        "warn" => new SolidColorBrush(Color.FromRgb(0xfd, 0xf0, 0xd9)),
        "bad"  => new SolidColorBrush(Color.FromRgb(0xfd, 0xec, 0xec)),
        _      => new SolidColorBrush(Color.FromRgb(0xe3, 0xed, 0xf8)), // blue (neutral — not yet checked)
    });

    /// <summary>Darker chip text per severity, paired with <see cref="TagBackground"/>.</summary>
    public static IValueConverter TagForeground { get; } = new FuncValueConverter<string?, IBrush>(v => v switch
    {
        "ok"   => new SolidColorBrush(Color.FromRgb(0x1e, 0x7e, 0x34)),
        "warn" => new SolidColorBrush(Color.FromRgb(0x8a, 0x5a, 0x00)),
        "bad"  => new SolidColorBrush(Color.FromRgb(0xb0, 0x2a, 0x2a)),
        _      => new SolidColorBrush(Color.FromRgb(0x1f, 0x4e, 0x79)),
    });

    // ---- avatar circle background: deterministic 3-color palette ----
    public static IValueConverter AvatarBrush { get; } = new FuncValueConverter<string?, IBrush>(v =>
    {
        // A missing or blank name gets a fixed blue that is not one of the three palette colours.
        if (string.IsNullOrWhiteSpace(v)) return new SolidColorBrush(Color.FromRgb(0x29, 0x80, 0xb9));
        // string.GetHashCode is randomized per process in .NET, so a name keeps its colour within
        // one run but may change between runs. The mask clears the sign bit so the remainder is
        // never negative.
        var hash = v.GetHashCode() & 0x7fffffff;
        // For example, a hash of -5 masks to 2147483643, which is 0 mod 3 and gives green.
        return (hash % 3) switch
        {
            0 => new SolidColorBrush(Color.FromRgb(0x27, 0xae, 0x60)),
            1 => new SolidColorBrush(Color.FromRgb(0x29, 0x64, 0x9b)),
            _ => new SolidColorBrush(Color.FromRgb(0x8e, 0x44, 0xad)),
        };
    });

    /// <summary>First initial, uppercased, for the avatar circle text.</summary>
    public static IValueConverter InitialsOf { get; } = new FuncValueConverter<string?, string>(v =>
        string.IsNullOrWhiteSpace(v) ? "$" : v.TrimStart()[0].ToString().ToUpperInvariant());
}
