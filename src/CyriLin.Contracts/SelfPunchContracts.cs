/*
 * Request and response records for a punch sent from an employee's phone, carrying coordinates,
 * optional accuracy, photo and client metadata.
 */
namespace CyriLin.Contracts;

using CyriLin.Core.Abstractions;

/// <summary>Punch payload produced by the enrolled employee's own phone.</summary>
public sealed record SelfPunchRequest(
    PunchState State,
    double Latitude,
    double Longitude,
    double? AccuracyMeters = null,
    string? PhotoBase64 = null,
    Guid? ClientId = null,
    DateTime? CapturedAt = null,
    bool MockLocation = false,
    string? OutOfZoneReason = null,
    string? ClientWarnings = null);

/// <summary>
/// Duplicate defaults to false unless the producer sets it.
/// </summary>
public sealed record SelfPunchResponse(PunchDto Punch, string Message, bool Duplicate = false);
