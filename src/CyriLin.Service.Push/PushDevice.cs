using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;

namespace CyriLin.Service.Push;

/// <summary>
/// "Dispositivo" del motor para los relojes Push: en vez de comunicarse por
/// TCP, su cola de comandos se atiende por HTTP. Conectar = registrado como
/// push y aprobado; las operaciones de lectura consultan la propia base de
/// datos y las de escritura encolan comandos que el reloj atiende en su
/// próximo contacto. Borrar asistencias no existe: por seguridad de los
/// datos nunca se borran desde el reloj.
/// </summary>
public sealed class PushDevice : IBiometricDevice
{
    /// <summary>Capacidades que ofrece un reloj push.</summary>
    internal const BiometricCapabilities Caps =
        BiometricCapabilities.ReadUsers | BiometricCapabilities.WriteUsers | BiometricCapabilities.DeleteUsers | BiometricCapabilities.Card
      | BiometricCapabilities.ReadAttendance | BiometricCapabilities.ClearAttendance
      | BiometricCapabilities.SetTime | BiometricCapabilities.DeviceInfo
      | BiometricCapabilities.Fingerprint | BiometricCapabilities.RemoteEnroll;

    private readonly IDbContextFactory<CyriLinDbContext> _db;

    public PushDevice(IDbContextFactory<CyriLinDbContext> dbFactory)
    { _db = dbFactory; }

    public string DriverId => "zkteco-push";
    public string Vendor => "ZKTeco";

    public BiometricCapabilities Capabilities => Caps;

    public bool IsConnected { get; private set; }
    public Device? Device { get; private set; }
    internal IDbContextFactory<CyriLinDbContext> Db => _db;

    public async Task ConnectAsync(DeviceConnectionOptions options, CancellationToken ct = default)
    {
        await using CyriLinDbContext db = await _db.CreateDbContextAsync(ct);
        // A positive DeviceId selects by id. Zero or a negative id falls back to a lookup by
        // serial number.
        Device? device = options.DeviceId > 0
            ? await db.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == options.DeviceId, ct)
            : await db.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.SerialNumber == options.SerialNumber, ct);
        if (device == null)
            throw new BiometricDeviceException(L.T("El reloj push no está registrado."));
        // The row must be flagged as push and approved. A registered clock that is only pending or
        // rejected cannot connect.
        if (!device.IsPush || device.PushStatus != PushApproval.Approved)
            throw new BiometricDeviceException(L.F("El reloj push {0} no está aprobado.", device.SerialNumber));
        // Device and IsConnected change only after both checks pass, so a failed connect leaves
        // them as they were.
        Device = device;
        IsConnected = true;
    }

    /// <summary>
    /// Only the flag is cleared. Device keeps the last clock, so Dev still resolves after
    /// disconnecting.
    /// </summary>
    public Task DisconnectAsync(CancellationToken ct = default)
    { IsConnected = false; return Task.CompletedTask; }

    public ValueTask DisposeAsync()
    { IsConnected = false; return ValueTask.CompletedTask; }

    /// <summary>
    /// This throws until a connect has succeeded. Every read and queue operation goes through it.
    /// </summary>
    private Device Dev => Device ?? throw new BiometricDeviceException(L.T("El reloj push no está conectado."));

    /// <summary>
    /// Both counts come from the local database, not from the clock, so they reflect only what has
    /// already been received.
    /// </summary>
    public async Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken ct = default)
    {
        await using CyriLinDbContext db = await _db.CreateDbContextAsync(ct);
        int users = await db.DeviceUsers.CountAsync(x => x.DeviceId == Dev.Id, ct);
        int logs = await db.AttendanceLogs.CountAsync(x => x.DeviceId == Dev.Id, ct);
        // A clock with no stored model reports "PUSH".
        return new DeviceInfo(Dev.SerialNumber, Dev.Model ?? "PUSH", Dev.PushInfo, "push", null,
            users, null, null, logs);
    }

    public async Task<IReadOnlyList<BiometricUser>> GetUsersAsync(CancellationToken ct = default)
    {
        await using CyriLinDbContext db = await _db.CreateDbContextAsync(ct);
        return await db.DeviceUsers.AsNoTracking()
            .Where(x => x.DeviceId == Dev.Id)
            .Select(x => new BiometricUser(x.UserId, x.Employee.Name, 0,
                x.Employee.Privilege, x.Employee.CardNumber, x.Employee.Password, null))
            .ToListAsync(ct);
    }

    public Task<IReadOnlyList<AttendancePunch>> GetAttendanceAsync(CancellationToken ct = default)
        // No devolvemos items: las marcas push ya entran por el endpoint.
        => Task.FromResult<IReadOnlyList<AttendancePunch>>(Array.Empty<AttendancePunch>());

    public Task ClearAttendanceAsync(CancellationToken ct = default)
        => throw new NotSupportedException(
            L.T("Por seguridad, la app no borra las marcas de un reloj push."));

    /// <summary>
    /// Nothing is sent now. The command waits in the queue until the clock's next contact, so it
    /// applies later than localTime.
    /// </summary>
    public async Task SetTimeAsync(DateTime localTime, CancellationToken ct = default)
    {
        await using CyriLinDbContext db = await _db.CreateDbContextAsync(ct);
        await PushCommandQueue.EnqueueAsync(db, Dev.Id, PushProtocol.SetTime(localTime),
            L.T("Ajustar hora"), ct);
    }

    // ---- Operaciones específicas del push (no pasan por la interfaz) ----

    internal async Task EnqueueAsync(string command, string description, CancellationToken ct)
    {
        // Each call opens its own short-lived context. No tracked entities are shared between
        // operations.
        await using CyriLinDbContext db = await _db.CreateDbContextAsync(ct);
        await PushCommandQueue.EnqueueAsync(db, Dev.Id, command, description, ct);
    }
}
