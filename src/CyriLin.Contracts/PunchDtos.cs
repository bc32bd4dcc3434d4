using CyriLin.Core.Abstractions;

namespace CyriLin.Contracts;

/// <summary>Marcación lista para ser enviada o mostrada.</summary>
public sealed record PunchDto(
    long Id,
    string UserId,
    string Name,
    DateTime Timestamp,
    int DeviceId,
    string? Device,
    VerifyMode VerifyMode,
    PunchState State,
    double? Latitude,
    double? Longitude,
    bool HasPhoto,
    bool OutOfZone = false,
    string? Site = null,
    bool CapturedOffline = false,
    double? DistanceMeters = null,
    bool Suspicious = false,
    bool ZoneDoubtful = false);

/// <summary>Solicitud de registro manual (desde DRAVONIX).</summary>
public sealed record PunchCreate(
    string UserId,
    DateTime? Timestamp = null,
    PunchState State = PunchState.CheckIn,
    double? Latitude = null,
    double? Longitude = null,
    double? AccuracyMeters = null,
    string? PhotoBase64 = null,
    string? Note = null);
