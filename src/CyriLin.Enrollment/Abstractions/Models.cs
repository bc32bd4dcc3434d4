using CyriLin.Core.Enums;
using CyriLin.Core.Localization;

namespace CyriLin.Enrollment.Abstractions;

/// <summary>
/// A biometric template ready to push over: what the sensor returns (or
/// what leaves another reloj in the chain) and what the device stores.
/// </summary>
public sealed record BiometricTemplate(
    string UserId,
    BiometricType Type,
    int Index,
    string Format,
    byte[] Data,
    bool IsDuress = false);

/// <summary>Who the template belongs to, if the admin typed her on the reloj.</summary>
public sealed record EnrollmentUser(
    string UserId,
    string Name,
    int Privilege = 0,
    string? Password = null,
    long CardNumber = 0,
    string? GroupId = null,
    string? CardText = null,
    int? VerifyMode = null);

/// <summary>
/// What this device can take. Absence means unsupported.
/// </summary>
public sealed record EnrollmentCapabilities(
    string Vendor,
    IReadOnlyDictionary<BiometricType, string> TemplateFormats,
    IReadOnlySet<BiometricType> EnrollOnDevice,
    IReadOnlySet<BiometricType> ReadTemplates,
    IReadOnlySet<BiometricType> WriteTemplates)
{
    /// <summary>
    /// Gives null instead of throwing when the type has no entry, which WhyNot treats as a format
    /// mismatch.
    /// </summary>
    public string? FormatFor(BiometricType t)
        => TemplateFormats.TryGetValue(t, out var f) ? f : null;

    /// <summary>
    /// Why this template can't go to this device, or null if it can.
    /// When set, it replaces the default format comparison in WhyNot.
    /// </summary>
    public Func<BiometricTemplate, string?>? Rejects { get; init; }

    /// <summary>
    /// Checks run in order. A type missing from WriteTemplates is refused before Rejects runs, so
    /// Rejects only ever sees writable types. When Rejects is set, its answer is final and a null
    /// from it accepts the template. Otherwise the format strings must match exactly. A writable
    /// type with no entry in TemplateFormats therefore always gets the format message.
    /// </summary>
    public string? WhyNot(BiometricTemplate t) =>
        !WriteTemplates.Contains(t.Type)
            ? L.T("este reloj no recibe ese tipo de biometría")
            : Rejects is { } reject
                ? reject(t)
                : FormatFor(t.Type) == t.Format
                    ? null
                    : L.T("formato distinto (enrolar en este reloj)");

    /// <summary>
    /// Whether the device accepts long card numbers.
    /// </summary>
    public bool LongCards { get; init; }

    /// <summary>
    /// Whether the device takes a verify mode per user.
    /// </summary>
    public bool VerifyPerUser { get; init; }
}

public sealed record EnrollProgress(EnrollStage Stage, int Sample, int SamplesRequired, string Message);

/// <summary>
/// `Success` says the template was captured; `Template` carries it when there is one.
/// </summary>
public sealed record EnrollOutcome(
    bool Success,
    EnrollStage FinalStage,
    string Message,
    BiometricTemplate? Template = null);

/// <summary>
/// Enrollment is not supported by the device.
/// </summary>
public sealed class EnrollmentNotSupportedException(string message) : NotSupportedException(message);
