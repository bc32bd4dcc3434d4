/*
 * Turns one alert into a display row, picking an icon and colour from its kind.
 */
using Avalonia.Media;
using CyriLin.Core.Localization;
using CyriLin.Data.Automation;
using CyriLin.Desktop.Views;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Una alerta operativa del Resumen en vivo.</summary>
public sealed record AlertRow(AlertKind Kind, string Message)
{
    private static readonly IBrush Red = SolidColorBrush.Parse("#EF4444");
    private static readonly IBrush Amber = SolidColorBrush.Parse("#F59E0B");

    /// <summary>
    /// Holds the language value current when the row is created.
    /// </summary>
    public string Lang { get; init; } = L.Language;

    /// <summary>
    /// Any kind other than Offline or DownloadFailed uses the "alert" icon.
    /// </summary>
    public IImage? Icon => NavIcons.Get(Kind switch
    {
        AlertKind.Offline => "wifi",
        AlertKind.DownloadFailed => "download",
        _ => "alert"
    });

    /// <summary>
    /// Only MemoryHigh is amber; every other kind is red.
    /// </summary>
    public IBrush Color => Kind == AlertKind.MemoryHigh ? Amber : Red;
}
