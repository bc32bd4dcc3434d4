using System.ComponentModel;
using Avalonia.Media;
using CyriLin.Core.Localization;
using CyriLin.Desktop.Views;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Idioma seleccionable: código, nombre y bandera.</summary>
public sealed record LanguageOption(string Code, string Name, string Flag);

/// <summary>Elemento del menú multinivel (jerarquía por <see cref="Section"/>): una página o la
/// fila de encabezado de su sección.</summary>
public sealed class NavigationItem : INotifyPropertyChanged
{
    public NavigationItem(string key, string title, string subtitle, string iconPath, string color, string section = "")
    {
        Key = key; _title = title; _subtitle = subtitle; Section = section;
        _iconPath = iconPath;
        Color = SolidColorBrush.Parse(color);
        // Al cambiar el idioma, re-notificar los textos para que se actualicen al instante.
        L.Changed += () =>
        {
            // TitleUpper and SectionTitle are built from translated text, so they must be raised
            // along with Title and Subtitle.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Subtitle)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TitleUpper)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SectionTitle)));
        };
    }

    /// <summary>Fila de sección del menú multinivel: un acordeón cuyo chevrón gira al
    /// expandir/contraer y agrupa los ítems de su nivel.</summary>
    public static NavigationItem Header(string section) => new(section);

    private NavigationItem(string section)
    {
        // Headers have empty title and subtitle. The "#" prefix keeps their Key apart from any
        // page key that does not start with "#".
        Key = "#" + section; _title = _subtitle = ""; Section = section; IsHeader = true;
        _iconPath = "M3,6H21V8H3Z M3,11H21V13H3Z M3,16H21V18H3Z";
        Color = Brushes.Transparent;
        // Only the texts a header shows are re-raised here.
        L.Changed += () => { Raise(nameof(SectionTitle)); Raise(nameof(HeaderTip)); };
    }

    public string Key { get; }
    public string Section { get; }

    /// <summary>Título de la sección del encabezado, traducido (la propiedad Section es un nombre
    /// interno, así que aquí se traduce al renderizar).</summary>
    public string SectionTitle => L.T(Section).ToUpperInvariant();
    public bool IsHeader { get; }
    public bool IsPage => !IsHeader;

    private bool _isExpanded = true;
    /// <summary>
    /// ChevronAngle and HeaderTip derive from IsExpanded, so they are raised with it.
    /// </summary>
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value, nameof(IsExpanded), nameof(ChevronAngle), nameof(HeaderTip)); }
    /// <summary>Resalta la fila de sección plegada cuya página está abierta.</summary>
    private bool _isActiveCollapsed;
    public bool IsActiveCollapsed { get => _isActiveCollapsed; set => Set(ref _isActiveCollapsed, value, nameof(IsActiveCollapsed)); }
    private bool _isMenuOpen = true;
    public bool IsMenuOpen { get => _isMenuOpen; set => Set(ref _isMenuOpen, value, nameof(IsMenuOpen), nameof(IsMenuNarrow)); }
    public bool IsMenuNarrow => !IsMenuOpen;

    /// <summary>Escala 0..1 de la fila: 0 = oculta.</summary>
    private double _rowScale = 1;
    /// <summary>
    /// IsShown is derived from RowScale, so it must be raised whenever the scale crosses zero.
    /// </summary>
    public double RowScale { get => _rowScale; set => Set(ref _rowScale, value, nameof(RowScale), nameof(IsShown)); }
    public bool IsShown => RowScale > 0;

    public double ChevronAngle => IsExpanded ? 90 : 0;
    public string HeaderTip => L.T(IsExpanded ? "Clic para plegar la sección" : "Clic para desplegar la sección");

    private readonly string _title;
    /// <summary>Título traducible (se re-notifica al cambiar el idioma).</summary>
    public string Title => L.T(_title);
    /// <summary>Mayúsculas según la cultura del idioma activo (correcto también con acentos).</summary>
    public string TitleUpper => Title.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>Icono del ítem según su clave.</summary>
    public IImage IconImage => NavIcons.Get(Key);
    private readonly string _subtitle;
    /// <summary>Descripción traducible (se re-notifica al cambiar el idioma).</summary>
    public string Subtitle => L.T(_subtitle);
    private readonly string _iconPath;
    private Geometry? _icon;
    /// <summary>
    /// The path is parsed on first access and cached, so a bad path throws when the icon is first
    /// read, not in the constructor.
    /// </summary>
    public Geometry Icon => _icon ??= StreamGeometry.Parse(_iconPath);
    public IBrush Color { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    private void Set<T>(ref T field, T value, params string[] names)
    {
        // Unchanged values raise nothing, so re-applying the same state sends no notifications.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        foreach (var n in names) Raise(n);
    }
}
