using CyriLin.Core.Abstractions;

namespace CyriLin.Data.Reports;

/// <summary>
/// Marcación reciente (Dashboard): un registro de asistencia con el colaborador, el
/// dispositivo que la capturó y el método con que se identificó. Es un dato — la interfaz no
/// decide qué muestra; el origen y el orden los fija la consulta.
/// </summary>
public sealed record RecentPunch(DateTime Timestamp, string UserId, string Name, string Device, VerifyMode Verify, int? VerifyCode = null)
{
    /// <summary>Método de identificación en español (huella, tarjeta, código DGT…), según el decodificador del SDK.</summary>
    public string Method => CyriLin.Core.Abstractions.VerifyCodes.Describe(Verify, VerifyCode);
}

/// <summary>
/// Estado de un dispositivo visto desde hoy: si está conectado y cuándo fue su última
/// sincronización. El ingreso del <see cref="Sync.SyncState"/> y la conectividad se cruzan en la
/// consulta para que la interfaz no tenga que hacerlo.
/// </summary>
public sealed record DeviceToday(int DeviceId, string Name, string Host, int Port, int Punches, int People, DateTime? LastSyncUtc)
{
    /// <summary>Ventana en que un dispositivo <em>push</em> cuenta como conectado (sin socket que probar).</summary>
    public static readonly TimeSpan PushOnlineWindow = TimeSpan.FromMinutes(3);

    /// <summary>True para un dispositivo <em>push</em>: no se le abre socket, así que su conectividad sale de
    /// la última vez que reportó alguna petición, no de un ping.</summary>
    public bool IsPush { get; init; }

    /// <summary>Última petición recibida del equipo <em>push</em> (su último «latido» en la nube).</summary>
    public DateTime? LastSeenUtc { get; init; }

    /// <summary>True si un equipo <em>push</em> reportó en la ventana reciente.</summary>
    public bool PushOnline(DateTime nowUtc) =>
        LastSeenUtc is { } seen && nowUtc - seen <= PushOnlineWindow;
}

/// <summary>Un colaborador sin ninguna marca hoy (Dashboard: «ausentes sin justificar»).</summary>
public sealed record AbsentEmployee(string UserId, string Name);
