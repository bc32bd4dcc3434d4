using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Información del ponche enviado por la app móvil.
/// </summary>
public sealed record MobilePunchInfo(
    string Employee,
    DateTime Timestamp,
    string State,
    PunchEvidence Evidence,
    Site? Site);

/// <summary>
/// Diálogo para mostrar información detallada de un ponche móvil.
/// </summary>
public sealed class MobilePunchDialog : Window
{
    public MobilePunchDialog()
    {
    }

    static Control WithColumn(Control c, int col) { Grid.SetColumn(c, col); return c; }

    internal static string Si(bool b) => b ? L.T("Sí") : L.T("No");

    private void Close_Click(object? s, RoutedEventArgs e)
    {
        Close();
    }

    static void OpenMap(PunchEvidence evidence)
    {
        // Without both coordinates no map is opened.
        if (evidence.Latitude is not double lat || evidence.Longitude is not double lon)
            return;

        // Invariant formatting keeps '.' as the decimal separator, so 18.47 is never written as
        // "18,47" under cultures that use a comma. #map=18 is the zoom level.
        var url = FormattableString.Invariant(
            $"https://www.openstreetmap.org/?mlat={lat}&mlon={lon}#map=18/{lat}/{lon}");
        try
        {
            // UseShellExecute is needed to hand a URL to the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
