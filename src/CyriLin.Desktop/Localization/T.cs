using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.Localization;

/// <summary>
/// <c>{loc:T 'Texto en español'}</c>: el texto traducido al idioma activo. Devuelve un binding que
/// se vuelve a leer cada vez que cambia el idioma (<see cref="Loc.Version"/>).
/// </summary>
public sealed class T : MarkupExtension
{
    public T() { }

    public T(string key) => Key = key;

    /// <summary>La clave: el texto exacto en español.</summary>
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var key = Key;
        return new ReflectionBinding(nameof(Loc.Version))
        {
            Source = Loc.Instance,
            Mode = BindingMode.OneWay,
            Converter = new FuncValueConverter<object?, string>(_ => L.T(key)),
        };
    }
}

/// <summary>
/// Texto de un elemento de lista: su <c>ToString()</c>, que ya sale traducido. La segunda entrada
/// (<see cref="Loc.Version"/>) solo sirve para que se vuelva a pedir al cambiar el idioma.
/// </summary>
public sealed class ItemTextConverter : IMultiValueConverter
{
    public static ItemTextConverter Instance { get; } = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => values.Count == 0 ? null : values[0]?.ToString();
}
