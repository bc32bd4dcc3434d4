using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core;
using CyriLin.Core.Entities;
using Dravonix.Licencias.Cliente;

namespace CyriLin.Data.Licensing;

/// <summary>Estado de licencia visible para el servicio.
/// Devuelto por <see cref="SharedLicense.CheckAsync"/>.</summary>
public sealed record SharedLicenseStatus(
    bool Allowed,
    LicenseStatus Status,
    bool IsTrial,
    int? DaysLeft,
    DateTimeOffset? ExpiresUtc)
{
    /// <summary>True cuando el estado valido esta a 5 dias o menos de vencer.</summary>
    public bool Warn => Allowed && DaysLeft is <= BiometricoLicense.WarnDays;
}

/// <summary>Token de licencia que la app publica en la base de datos para el servicio.
/// El servicio lo verifica con <see cref="LicenseToken.Verify"/>, no emite nada y
/// guarda la hora más alta vista para que retrasar el reloj no le devuelva la vida.</summary>
public static class SharedLicense
{
    public static async Task PublishAsync(CyriLinDbContext db, string? token, bool isTrial, DateTimeOffset now, CancellationToken ct = default)
    {
        var row = await db.LicenseRecords.FirstOrDefaultAsync(ct);
        // Only one row is used. Id 1 is assigned when the table is empty, and later publishes
        // overwrite the first row found.
        if (row is null) db.LicenseRecords.Add(row = new LicenseRecord { Id = 1 });
        row.Token = token;
        row.IsTrial = isTrial;
        row.UpdatedUtc = now.UtcDateTime;
        // The high-water mark only rises. Publishing with an earlier clock keeps the later time
        // already stored.
        if (row.HighWaterMarkUtc is null || row.HighWaterMarkUtc < now.UtcDateTime)
            row.HighWaterMarkUtc = now.UtcDateTime;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Verifica el token compartido contra la hora más alta vista y la actualiza.
    /// <c>Allowed</c> según <see cref="BiometricoLicense.IsAllowed"/>. Sin token no hay vida.</summary>
    public static async Task<SharedLicenseStatus> CheckAsync(CyriLinDbContext db, LicenseOptions options, DateTimeOffset now, string? machineFingerprint = null, bool bypass = false, CancellationToken ct = default)
    {
        // The bypass skips the database and reports a valid, non-trial status with no expiry.
        if (bypass) return new SharedLicenseStatus(true, LicenseStatus.Valid, IsTrial: false, DaysLeft: null, ExpiresUtc: null);

        var row = await db.LicenseRecords.FirstOrDefaultAsync(ct);
        // When there is no row or no token, use is denied with status None.
        if (row?.Token is null) return new SharedLicenseStatus(false, LicenseStatus.None, IsTrial: false, DaysLeft: null, ExpiresUtc: null);

        // The value is marked as UTC before conversion, so the local offset is never applied to
        // it.
        var oldMark = row.HighWaterMarkUtc is { } hwmValue
            ? new DateTimeOffset(DateTime.SpecifyKind(hwmValue, DateTimeKind.Utc))
            : (DateTimeOffset?)null;
        // Verification uses the later of the mark and the clock. For example, with the mark at day
        // 40 and the clock set back to day 32, the token is checked as of day 40.
        var clock = oldMark is { } m && m > now ? m : now;

        // Sin fingerprint explícito se usa el de este equipo.
        var (problem, payload) = LicenseToken.Verify(row.Token, machineFingerprint ?? new WindowsMachineFingerprint().Compute(), clock, options);
        var status = ProductLicense.Map(problem, row.IsTrial);

        // The mark is saved only when the clock has passed it. A failed save is ignored and the
        // result is still returned.
        if (oldMark is null || oldMark < now)
        {
            row.HighWaterMarkUtc = now.UtcDateTime;
            try { await db.SaveChangesAsync(ct); } catch { }
        }

        // Days are rounded up from the effective clock, so 2.1 days left gives 3. An expired token
        // gives 0, and a token with no expiry gives null.
        int? daysLeft = payload?.Exp is { } e ? Math.Max(0, (int)Math.Ceiling((e - clock).TotalDays)) : null;

        return new SharedLicenseStatus(
            Allowed: BiometricoLicense.IsAllowed(status),
            Status: status,
            IsTrial: row.IsTrial,
            DaysLeft: daysLeft,
            ExpiresUtc: payload?.Exp);

    }

    /// <summary>HWID con el que <i>el token dice</i> estar atado, para verificarlo con
    /// él. <c>null</c> si no se lee.</summary>
    private static string? HwidOf(string token)
    {
        try
        {
            var dot = token.IndexOf('.');
            if (dot <= 0) return null;
            using var doc = JsonDocument.Parse(LicenseToken.FromBase64Url(token[..dot]));
            return doc.RootElement.TryGetProperty("hwid", out var h) ? h.GetString() : null;
        }
        catch { return null; }
    }
}
