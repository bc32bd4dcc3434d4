/*
 * Immutable records for geofenced sites, mobile configuration and license status;
 * MobileConfigResponse nests SiteDto entries and a ServerTimeResponse.
 */
using CyriLin.Core.Entities;

namespace CyriLin.Contracts;

public sealed record SiteDto(int Id, string Name, double Latitude, double Longitude, double RadiusMeters);

public sealed record MobileConfigResponse(
    bool PhotoRequired,
    GeofenceMode GeofenceMode,
    double MaxAccuracyMeters,
    IReadOnlyList<SiteDto> Sites,
    ServerTimeResponse ServerTime,
    string? EmployeeId,
    string? EmployeeName);

/// <summary>
/// DaysLeft and Message are nullable, so a status may omit them.
/// </summary>
public sealed record LicenseStatusDto(
    bool Allowed,
    string Status,
    bool IsTrial,
    int? DaysLeft,
    bool Warn,
    string? Message);
