using System.Data.Common;
using CyriLin.Data.Diagnostics;

namespace CyriLin.Data.Automation;

/// <summary>
/// Parámetros del Service leídos de <c>Scheduler.settings.json</c>.
///
/// <para>La contraseña de la base se guarda protegida y solo se descifra al
/// armar la cadena de conexión efectiva.</para>
/// </summary>
public sealed record SchedulerSettings
{
    public AutoDownloadMode Mode { get; init; } = AutoDownloadMode.Off;

    /// <summary>Minutos entre ciclos (se acota 1..1440).</summary>
    public int IntervalMinutes { get; init; } = 10;

    public bool ClearAfterDownload { get; init; } = false;

    /// <summary>Proveedor de la base, p. ej. "Sqlite" o "SqlServer".</summary>
    public string DatabaseProvider { get; init; } = "Sqlite";

    public string ConnectionString { get; init; } = "";

    /// <summary>Contraseña de la base cifrada. Vacío = sin contraseña
    /// aparte de la cadena de conexión.</summary>
    public string ProtectedPassword { get; init; } = "";

    /// <summary>ConnectionString con la contraseña descifrada en lugar de la
    /// que traiga; si no hay contraseña o no se puede descifrar, la cadena tal
    /// cual.</summary>
    public string EffectiveConnectionString()
    {
        // No protected password: the connection string is returned untouched.
        if (string.IsNullOrEmpty(ProtectedPassword)) return ConnectionString;
        string? plain = Secrets.Unprotect(ProtectedPassword, true);
        // If the password cannot be decrypted, the string is returned as given, with whatever
        // password it carries.
        if (plain == null) return ConnectionString;

        var b = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
        // Keys are copied to a list before removing, since the builder cannot change while it is
        // being enumerated. Both Password and Pwd are removed, so only the decrypted one remains.
        foreach (var key in b.Keys.Cast<string>()
                     .Where(k => k.Equals("password", StringComparison.OrdinalIgnoreCase)
                              || k.Equals("pwd", StringComparison.OrdinalIgnoreCase))
                     .ToList())
            b.Remove(key);
        b["Password"] = plain;
        // Example: Server=s;Pwd=old comes back with Server=s and Password set to the decrypted
        // value.
        return b.ConnectionString;
    }

    // ----- Hora de los relojes y avisos -----

    /// <summary>Sincronizar la hora de los relojes cada día, a partir de
    /// <see cref="TimeSyncHour"/>. Apagable por si no interesa.</summary>
    public bool TimeSyncEnabled { get; init; } = true;

    /// <summary>Hora local, 0..23, de la sincronización de hora.</summary>
    public int TimeSyncHour { get; init; } = 3;

    /// <summary>Avisar a partir de este % de memoria de marcas. 1..100.</summary>
    public int MemoryAlertPercent { get; init; } = 90;

    public bool PushEnabled { get; init; } = false;

    public int PushPort { get; init; } = 8081;

    /// <summary>Intervalo entre ciclos, con los minutos acotados a 1..1440.</summary>
    public TimeSpan Interval => TimeSpan.FromMinutes(Math.Clamp(IntervalMinutes, 1, 1440));
}
