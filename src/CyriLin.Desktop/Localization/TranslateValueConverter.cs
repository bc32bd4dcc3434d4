using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.Localization;

/// <summary>
/// Multi-binding converter that resolves a translation key against
/// <see cref="Loc.Instance"/>. Bind inputs:
///   [0] translation key    (re-evaluate when the row's value changes)
///   [1] Loc.Instance value (fires when user switches culture)
/// </summary>
public sealed class TranslateValueConverter : IMultiValueConverter
{
    public static TranslateValueConverter Instance { get; } = new();

    public object? Convert(IList<object?> values, Type targetType,
        object? parameter, CultureInfo culture)
    {
        // An empty input list or a key that isn't a string, including null, yields null and leaves
        // the text empty. values[1] is never read; it only triggers re-evaluation.
        if (values.Count == 0 || values[0] is not string key) return null;
        return Loc.Instance[key].ToString();
    }
}
