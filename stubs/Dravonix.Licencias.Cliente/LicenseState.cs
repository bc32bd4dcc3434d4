// Stand-in for LicenseStatus, LicenseState and LicenseText of the licence client package
// Dravonix.Licencias.Cliente (not served by NuGet): the resolved licence state the product shows and gates on.
namespace Dravonix.Licencias.Cliente;

public enum LicenseStatus
{
    /// <summary>No token stored.</summary>
    None,
    /// <summary>Purchased licence, signature, product, hardware and dates in order.</summary>
    Valid,
    /// <summary>Trial token in order.</summary>
    TrialActive,
    /// <summary>Token in order but its revalidation date has passed; still usable.</summary>
    TrialWarning,
    Expired,
    /// <summary>Refused by the licence server.</summary>
    Blocked,
    /// <summary>Revoked by the licence server.</summary>
    Revoked,
    /// <summary>Unreadable, badly signed, or for another product or major version.</summary>
    Invalid,
    WrongHardware,
}

/// <summary>A message from the library by stable code (LicNoServer, LicNoContact, LicNoAnswer, LicTooMany,
/// LicUnreadable, LicHttpStatus); the application translates it.</summary>
public sealed record LicenseText(string Key, string? Argument = null);

public sealed record LicenseState
{
    public static LicenseState None { get; } = new();

    public LicenseStatus Status { get; init; } = LicenseStatus.None;
    public bool IsTrial { get; init; }
    /// <summary>The stored token's payload when its signature holds, whatever else is wrong with it.</summary>
    public LicensePayload? Payload { get; init; }
    /// <summary>A message already in words.</summary>
    public string? Message { get; init; }
    /// <summary>A message by code, from the last request.</summary>
    public LicenseText? Text { get; init; }

    public DateTimeOffset? ExpiresUtc => Payload?.Exp;
    public string Holder => Payload?.Holder ?? "";
    public int MaxActivations => Payload?.MaxActivations ?? 0;
    public int ActiveDevices => Payload?.ActiveDevices ?? 0;

    /// <summary>Length of the term in whole days, from issue to expiry; null without an expiry.</summary>
    public int? TotalDays => Payload is { Iat: { } iat, Exp: { } exp } ? (int)Math.Round((exp - iat).TotalDays) : null;

    /// <summary>Days left until expiry, rounded up, never below 0; null without an expiry.</summary>
    public int? DaysLeft(DateTimeOffset now) => ExpiresUtc is { } exp ? Math.Max(0, (int)Math.Ceiling((exp - now).TotalDays)) : null;
}
