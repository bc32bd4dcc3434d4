using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Security;

/// <summary>
/// Tarjetas de proximidad: un número entre 1 y 2^64-1, y de una sola persona.
/// </summary>
public static class CardRules
{
    /// <summary>Por qué el número de tarjeta no sirve, o null (vacío = sin tarjeta).</summary>
    public static string? FormatError(string card)
    {
        card = card.Trim();
        if (card.Length == 0) return null;
        return card.All(char.IsAsciiDigit) && ulong.TryParse(card, out var n) && n > 0
            ? null : L.T("La tarjeta debe ser un número entre 1 y 18446744073709551615.");
    }

    /// <summary>El empleado, distinto de <paramref name="exceptUserId"/>, que ya tiene la tarjeta.</summary>
    public static Task<Employee?> FindOwnerAsync(CyriLinDbContext db, string card, string exceptUserId,
        CancellationToken ct = default)
    {
        card = card.Trim();
        return db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(e => e.CardNumber == card && e.UserId != exceptUserId, ct);
    }

    /// <summary>Tarjeta → código del empleado que la tiene.</summary>
    public static async Task<IReadOnlyDictionary<string, string>> MapAsync(CyriLinDbContext db,
        CancellationToken ct = default)
    {
        var rows = await db.Employees.AsNoTracking()
            .Where(e => e.CardNumber != null && e.CardNumber != "")
            .Select(e => new { e.CardNumber, e.UserId })
            .ToListAsync(ct);
        var map = new Dictionary<string, string>();
        foreach (var r in rows) map.TryAdd(r.CardNumber!, r.UserId);
        return map;
    }
}
