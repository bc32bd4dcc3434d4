/*
 * Two immutable records feed the attendance views. DeviceOption is one device choice, where a null
 * Id marks a placeholder entry whose name is localized. AttendanceRow holds one attendance mark
 * and derives its display strings from it: site, a coordinates tooltip, alerts, distance, flags,
 * date, time and a sort key. Site text and the tooltip are empty for rows that are not mobile.
 */
using System;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Core;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Desktop.Services;

namespace CyriLin.Desktop.ViewModels;

public sealed record DeviceOption(int? Id, string Name)
{
    /// <summary>
    /// Only the null-Id entry goes through L.T, so real device names are shown exactly as stored.
    /// </summary>
    public override string ToString()
        => Id is null ? L.T(Name) : Name;
}

public sealed record AttendanceRow(
    DateTime Timestamp,
    string UserId,
    string Name,
    string Device,
    string Verify,
    string State,
    long Id = 0,
    bool IsMobile = false,
    string? Site = null,
    double? Distance = null,
    bool OutOfZone = false,
    bool Suspicious = false,
    bool Offline = false,
    bool Doubtful = false,
    double? Latitude = null,
    double? Longitude = null,
    double? Accuracy = null,
    bool SiteComputed = false)
{
    /// <summary>
    /// A mobile row without a site says "no site assigned" when it has coordinates and "no GPS"
    /// when it has none.
    /// </summary>
    public string SiteText => IsMobile
        ? (Site ?? (Latitude is not null ? L.T("Sin sitio asignado") : L.T("Sin GPS")))
        : "";

    public string? CoordsTip => IsMobile
        ? (Latitude is { } lat && Longitude is { } lon
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.000000}, {1:0.000000}", lat, lon)
              + (Accuracy is { } acc ? $" (±{acc:N0} m)" : "")
              + (SiteComputed ? " · " + L.T("distancia calculada ahora: el sitio se asignó después de la marca") : "")
              + " · " + L.T("doble clic: foto y mapa")
            : L.T("La app no envió coordenadas (sin permiso de ubicación o sin GPS)."))
        : null;

    /// <summary>
    /// OutOfZone outranks Doubtful. OfType drops the null slots, so Suspicious plus Offline gives
    /// two labels joined by " · ".
    /// </summary>
    public string AlertsText => string.Join(" · ", new[]
    {
        OutOfZone ? L.T("Fuera de zona") : Doubtful ? L.T("Zona dudosa") : null,
        Suspicious ? L.T("Sospechosa") : null,
        Offline ? L.T("Sin conexión") : null
    }.OfType<string>());

    /// <summary>
    /// For example, 1500 becomes "1.5 km" and 850 becomes "850 m", with separators that follow the
    /// current culture.
    /// </summary>
    public string DistanceText => Distance is double d
        ? (d >= 1000 ? $"{d / 1000:N1} km" : $"{d:N0} m")
        : "";

    public string OutOfZoneText => OutOfZone ? (Doubtful ? L.T("Dudosa") : L.T("Sí"))
        : Doubtful ? L.T("Dudosa") : "";

    public string SuspiciousText => Suspicious ? L.T("Sí") : "";

    public string OfflineText => Offline ? L.T("Sí") : "";

    public string Date => Timestamp.ToString("yyyy-MM-dd");

    public string Time => Timestamp.ToString("HH:mm:ss");

    /// <summary>
    /// Fixed-width parts make string comparison order rows by timestamp, then by user id
    /// right-aligned to 20 characters, then by Id zero-padded to 19 digits.
    /// </summary>
    public string SortKey => $"{Timestamp:yyyyMMddHHmmss.fffffff}|{UserId,20}|{Id:D19}";
}
