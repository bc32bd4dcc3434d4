using CyriLin.Core.Abstractions;

namespace CyriLin.Data;

/// <summary>
/// Resultado de descargar un reloj: usuarios y marcas leídos, y cuántos eran nuevos.
/// </summary>
public sealed record SyncResult(
    int DeviceId,
    string DeviceName,
    int UsersRead,
    int NewEmployees,
    int PunchesRead,
    int NewPunches,
    DeviceInfo? Info);
