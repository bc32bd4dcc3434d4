// Stand-in for LicenseToken, TokenProblem, IMachineFingerprint and MachineFingerprint of the licence client
// package Dravonix.Licencias.Cliente (not served by NuGet): offline verification of a licence token.
//
// Token format of this stand-in: base64url(payload as UTF-8 JSON) + "." + base64url(signature), where the
// signature is ECDSA P-256 with SHA-256 (IEEE P1363, r||s) over the ASCII text of the first part. Payload
// fields (JSON, camelCase): software, major, hwid, holder, trial, iat, exp, rev (revalidate by),
// maxActivations, activeDevices; times are ISO 8601. Only the licence server holds the signing key.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dravonix.Licencias.Cliente;

public enum TokenProblem
{
    None,
    Missing,
    /// <summary>Not two base64url parts, or a payload that is not the expected JSON.</summary>
    Malformed,
    BadSignature,
    /// <summary>Another product code or major version.</summary>
    WrongProduct,
    WrongHardware,
    Expired,
    /// <summary>In order, but the revalidation date has passed.</summary>
    RevalidationDue,
}

/// <summary>What a signed token says.</summary>
public sealed record LicensePayload(
    string Software,
    int Major,
    string Hwid,
    string? Holder,
    bool Trial,
    DateTimeOffset? Iat,
    DateTimeOffset? Exp,
    DateTimeOffset? Rev,
    int MaxActivations,
    int ActiveDevices);

public static class LicenseToken
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Checks signature, product, hardware, expiry and revalidation date, in that order, at
    /// <paramref name="at"/>. The payload comes back whenever the signature holds.</summary>
    public static (TokenProblem Problem, LicensePayload? Payload) Verify(string? token, string fingerprint, DateTimeOffset at, LicenseOptions options)
    {
        if (string.IsNullOrEmpty(token)) return (TokenProblem.Missing, null);
        var parts = token.Split('.');
        if (parts.Length != 2) return (TokenProblem.Malformed, null);

        using var key = ECDsa.Create();
        key.ImportFromPem(options.PublicKeyPem);
        LicensePayload? payload;
        try
        {
            if (key.KeySize != 256 || !key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), FromBase64Url(parts[1]), HashAlgorithmName.SHA256))
                return (TokenProblem.BadSignature, null);
            payload = JsonSerializer.Deserialize<LicensePayload>(FromBase64Url(parts[0]), Json);
        }
        catch (Exception e) when (e is FormatException or JsonException) { return (TokenProblem.Malformed, null); }

        if (payload is null) return (TokenProblem.Malformed, null);
        if (payload.Software != options.SoftwareCode || payload.Major != options.VersionMajor) return (TokenProblem.WrongProduct, payload);
        if (payload.Hwid != fingerprint) return (TokenProblem.WrongHardware, payload);
        if (payload.Exp is { } exp && exp <= at) return (TokenProblem.Expired, payload);
        if (payload.Rev is { } rev && rev <= at) return (TokenProblem.RevalidationDue, payload);
        return (TokenProblem.None, payload);
    }

    public static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

/// <summary>Computes this machine's identity; a token is bound to it.</summary>
public interface IMachineFingerprint
{
    string Compute();
}

public static class MachineFingerprint
{
    /// <summary>Hex SHA-256 of the prefix and the parts joined by '|'; a missing part counts as empty.</summary>
    public static string FromParts(string prefix, params string?[] parts)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prefix + "|" + string.Join("|", parts.Select(p => p?.Trim() ?? "")))));
}
