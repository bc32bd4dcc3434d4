using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CyriLin.Core.Localization;
using CyriLin.Desktop.Views;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Tarjeta de modo de datos con selección exclusiva (radio-button pintado como tarjeta clicable).
/// El título y la descripción se resuelven en cada exposición para que el idioma vigente se aplique
/// sin reconstruir las tarjetas.
/// </summary>
public sealed partial class DatabaseModeCard : ObservableObject
{
    private readonly string _titleKey;
    private readonly string _detailKey;
    private readonly string _icon;

    public DatabaseModeCard(int mode, string titleKey, string detailKey, string icon)
    {
        _titleKey = titleKey;
        _detailKey = detailKey;
        _icon = icon;
        Mode = mode;
    }

    /// <summary>Modo de datos de la tarjeta como entero.</summary>
    public int Mode { get; }

    /// <summary>Título resuelto en el idioma vigente.</summary>
    public string Title => L.T(_titleKey);

    /// <summary>Descripción resuelta en el idioma vigente.</summary>
    public string Detail => L.T(_detailKey);

    /// <summary>Icono de la tarjeta.</summary>
    public IImage? IconImage => NavIcons.Get(_icon);

    /// <summary>
    /// Only this card's own flag is stored, and nothing here clears other cards. Title and Detail
    /// raise no change notification, so a language change appears only when bindings read them
    /// again.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
