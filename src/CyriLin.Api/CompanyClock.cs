using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Security.Cryptography;

namespace CyriLin.Api;

/// <summary>
/// Hora y fecha de la empresa (wall clock) a partir de la hora del servidor.
/// </summary>
public sealed class CompanyClock
{
    private readonly TimeProvider _time;
    private readonly TimeZoneInfo _zone;

    public CompanyClock(IConfiguration config, TimeProvider time)
    {
        _time = time;
        // An empty or unknown Api:TimeZone falls back to the server's local zone without an error.
        _zone = Find(config["Api:TimeZone"]);
    }

    /// <summary>
    /// La zona configurada si existe en este sistema; si no, la local.
    /// </summary>
    private static TimeZoneInfo Find(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return TimeZoneInfo.Local;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.Local; }
    }

    /// <summary>
    /// The conversion from UTC happens on every read, so daylight-saving changes in the zone apply
    /// to the current instant.
    /// </summary>
    public DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(_time.GetUtcNow().UtcDateTime, _zone);

    /// <summary>Día de hoy en la zona de la empresa.</summary>
    public DateOnly Today => DateOnly.FromDateTime(Now);
}
