/*
 * Shows the details of one punch sent by the mobile app, in a window of fixed width whose height
 * follows its content. The constructor does all the work from a MobilePunchInfo. It derives the
 * distance to the site, puts label and value pairs in a two-column grid, decodes the photo, adds a
 * sketch of the geofence, and wires a map button and a close button. The map button opens the
 * coordinates on OpenStreetMap through the system shell.
 */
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

    public MobilePunchDialog(MobilePunchInfo info) : this()
    {
        Title = L.F("Marca móvil — {0}", info.Employee);
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://CyriLin/Assets/cyrilin.ico")));
        Width = 620; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var e = info.Evidence;
        var site = info.Site;
        // The distance measured when the punch was made; for a site assigned later, measured now, and then
        // out of zone beyond the radius, as the Marcas grid shows it.
        var computed = e.DistanceMeters is null && site != null && e.Latitude is double && e.Longitude is double;
        // When computed is true, the site and both coordinates are known to be present, and the
        // null-forgiving and Value accesses depend on that.
        double? distance = computed
            ? CyriLin.Data.Mobile.Geofences.DistanceMeters(site!.Latitude, site.Longitude, e.Latitude!.Value, e.Longitude!.Value)
            : e.DistanceMeters;

        var rows = new List<(string Label, string Value)>
        {
            (L.T("Fecha/hora"), info.Timestamp.ToString("yyyy-MM-dd HH:mm:ss")),
            (L.T("Estado"), info.State),
            (L.T("Sitio"), site?.Name ?? L.T("(ninguno asignado)")),
            (L.T("Fuera de zona"), Si(e.OutOfZone || (computed && distance > site!.RadiusMeters)) + (e.OutOfZoneReason is { } why ? " — " + why : "")),
            (L.T("Sin conexión"), Si(e.CapturedOffline)),
        };
        // The rows below appear only when their data exists. A distance with no site is left out,
        // because there is no radius to show beside it.
        if (e.Suspicion is { } suspicion)
            rows.Add((L.T("Sospechosa"), suspicion));
        if (distance is double d && site != null)
            rows.Add((L.T("Distancia al centro"), L.F("{0:N0} m (radio {1:N0} m)", d, site.RadiusMeters)));
        if (e.AccuracyMeters is double acc)
        {
            rows.Add((L.T("Precisión del GPS"), L.F("{0:N0} m", acc)));
            // La precisión alcanza el borde del círculo: no se sabe de qué lado quedó.
            if (distance is double dd && site != null)
                rows.Add((L.T("Dudosa (la precisión cruza el borde)"), Si(CyriLin.Data.Mobile.SelfService.IsDoubtful(dd, site.RadiusMeters, acc))));
        }

        var details = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,12,*"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        foreach (var (label, value) in rows)
        {
            // Each pair gets its own auto-height row, and r is the index of the row just added.
            details.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var r = details.RowDefinitions.Count - 1;
            var l = new TextBlock { Text = label, Classes = { "caption" }, Margin = new Avalonia.Thickness(0, 2) };
            var v = WithColumn(new TextBlock { Text = value, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 2) }, 2);
            Grid.SetRow(l, r); Grid.SetRow(v, r);
            details.Children.Add(l); details.Children.Add(v);
        }

        // UniformToFill with ClipToBounds crops the photo to fill the 150 by 190 frame inside its
        // rounded corners. When Photo returns null, centered placeholder text sits on the gray
        // background instead.
        var photo = new Border
        {
            Width = 150, Height = 190, CornerRadius = new Avalonia.CornerRadius(8), ClipToBounds = true,
            Background = Avalonia.Media.Brushes.LightGray,
            Child = Photo(e.PhotoBase64) is { } bitmap
                ? new Image { Source = bitmap, Stretch = Avalonia.Media.Stretch.UniformToFill }
                : new TextBlock
                {
                    Text = L.T("Sin foto"),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                },
        };

        // The button is disabled unless both coordinates exist. OpenMap checks them again and
        // returns without acting when either is missing.
        var map = new IconButton { Icon = "map", Text = L.T("Abrir en el mapa"), IsEnabled = e.Latitude != null && e.Longitude != null };
        map.Click += (_, _) => OpenMap(e);
        // Because the button is both the cancel and the default button, Escape and Enter both
        // close the dialog.
        var close = new IconButton { Icon = "close", Text = L.T("Cerrar"), Classes = { "accent" }, IsCancel = true, IsDefault = true };
        close.Click += Close_Click;

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20, 16),
            Spacing = 12,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,16,*"),
                    Children = { photo, WithColumn(details, 2) },
                },
                new GeofenceSketch(e, site) { Height = 220 },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { map, close },
                },
            },
        };
    }

    static Control WithColumn(Control c, int col) { Grid.SetColumn(c, col); return c; }

    /// <summary>The photo the app sent (JPEG or PNG in base64), or null when there is none or it is unreadable.</summary>
    static Avalonia.Media.Imaging.Bitmap? Photo(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        // Invalid base64, or bytes that are not a decodable image, throw. The catch turns that
        // into null, so the placeholder is shown.
        try { return new Avalonia.Media.Imaging.Bitmap(new MemoryStream(Convert.FromBase64String(base64))); }
        catch { return null; }
    }

    internal static string Si(bool b) => b ? L.T("Sí") : L.T("No");

    private void Close_Click(object? s, RoutedEventArgs e)
    {
        Close();
    }

    static void OpenMap(PunchEvidence evidence)
    {
        if (evidence.Latitude is not double lat || evidence.Longitude is not double lon)
            return;

        // Invariant formatting keeps a dot as the decimal separator under any culture, so a
        // latitude of 18.5 never becomes 18,5 in the query. The URL places a marker at the point
        // and opens at zoom level 18.
        var url = FormattableString.Invariant(
            $"https://www.openstreetmap.org/?mlat={lat}&mlon={lon}#map=18/{lat}/{lon}");
        try
        {
            // Shell execution hands the URL to the system's default handler. Any failure to launch
            // is ignored, and the dialog stays open as it was.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
