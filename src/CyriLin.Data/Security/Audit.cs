using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Enrollment.Data;

namespace CyriLin.Data.Security;

/// <summary>
/// Bitácora de auditoría: quién hizo qué y cuándo. Cada entrada es una fila de
/// EnrollmentOperations, la tabla que lee la página Bitácora.
/// </summary>
public static class Audit
{
    /// <summary>
    /// Escribe una entrada. Sin <paramref name="actor"/> queda el usuario de la sesión
    /// (<see cref="CurrentActor"/>). Guarda el contexto dado, así que se llama después de los
    /// cambios que registra.
    /// </summary>
    public static async Task WriteAsync(CyriLinDbContext db, string action, string? message,
        string? userId = null, int? deviceId = null, bool success = true, string? actor = null,
        CancellationToken ct = default)
    {
        db.Operations.Add(new EnrollmentOperation
        {
            TimestampUtc = DateTime.UtcNow,
            Action = Cut(action, 32)!,
            Message = Cut(message, 1000),
            UserId = Cut(userId, 24),
            DeviceId = deviceId,
            Success = success,
            Actor = Cut(actor ?? CurrentActor.UserName, 50),
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>La misma entrada, en un contexto propio.</summary>
    public static async Task WriteAsync(IDbContextFactory<CyriLinDbContext> factory, string action, string? message,
        string? userId = null, int? deviceId = null, bool success = true, string? actor = null,
        CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await WriteAsync(db, action, message, userId, deviceId, success, actor, ct);
    }

    static string? Cut(string? s, int max) => s is not null && s.Length > max ? s[..max] : s;
}
