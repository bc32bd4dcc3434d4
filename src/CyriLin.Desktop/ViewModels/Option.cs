using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Opción de un selector: un valor y su etiqueta. La etiqueta por clave se traduce al pintarse.</summary>
public sealed record Option<T>(T Value, string Key)
{
    /// <summary>
    /// Key stays blank; Text calls this delegate on each read.
    /// </summary>
    public Option(T value, Func<string> text) : this(value, "") => _text = text;

    private readonly Func<string>? _text;

    /// <summary>Etiqueta en el idioma vigente (se consulta al dibujar; no se guarda).</summary>
    public string Text => _text is not null ? _text() : L.T(Key);

    /// <summary>
    /// Controls showing the bare object get the current label.
    /// </summary>
    public override string ToString() => Text;
}
