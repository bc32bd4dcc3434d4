using Microsoft.EntityFrameworkCore;

using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data.Licensing;

namespace CyriLin.Data;

/// <summary>
/// Core of the program: connect to a device, pull employees and attendance punches and save
/// them to the database. Free of UI.
///
/// Punch deduplication: the device does not give unique IDs for punches, so the
/// (employee, timestamp) pair is the key; pairs already stored or repeated in the batch are
/// skipped in memory before inserting.
/// </summary>
public sealed class AttendanceSyncService
{
    private readonly DriverRegistry _drivers;
    private readonly IDbContextFactory<CyriLinDbContext> _dbFactory;

    /// <summary>
    /// <b>Absolute</b> cap for a whole sync against one device, measured from the program. It does not
    /// matter how many replies the device sends between frames: it is never exceeded.
    /// </summary>
    public TimeSpan HardTimeout { get; init; } = TimeSpan.FromMinutes(3);

    public AttendanceSyncService(DriverRegistry drivers, IDbContextFactory<CyriLinDbContext> dbFactory)
    {
        _drivers = drivers;
        _dbFactory = dbFactory;
    }

    public static DeviceConnectionOptions OptionsFor(Device d) => new(
        Host: d.Host,
        Port: d.Port,
        CommKey: d.CommKey,
        UserName: d.UserName,
        Password: d.Password,
        SerialNumber: d.SerialNumber,
        DeviceId: d.Id);

    /// <summary>Quick connectivity test; does not save anything.</summary>
    public Task<DeviceInfo> TestAsync(Device device, CancellationToken ct = default) =>
        WithHardTimeoutAsync(device.Name, async token =>
        {
            // The connectivity test does not check the licence.
            await using var dev = _drivers.Get(device.DriverId).Create();
            await dev.ConnectAsync(OptionsFor(device), token);
            var info = await dev.GetDeviceInfoAsync(token);
            await dev.DisconnectAsync(token);
            return info;
        }, ct);

    public Task<SyncResult> SyncAsync(int deviceId, bool clearAfterDownload = false, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // This method is not async, so a blocked licence throws straight to the caller before any
        // task or device connection exists.
        LicenseGate.ThrowIfBlocked(); // no controller is consulted if the license does not allow it
        return WithHardTimeoutAsync(
            L.F("Reloj {0}", deviceId),
            token => SyncCoreAsync(deviceId, clearAfterDownload, progress, token), ct);
    }

    /// <summary>
    /// Race the work against <see cref="HardTimeout"/> from the top level. The device is asked
    /// to abort through the cancellation token; if it ignores it, what we abandon is this single
    /// wait, not the program: the task keeps running detached and MUST NOT be awaited again.
    /// </summary>
    private async Task<T> WithHardTimeoutAsync<T>(string what, Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Task.Run makes sure the timer below is already racing even if the driver blocks
        // synchronously before its first await; otherwise that block would hold the caller and the
        // timeout could never fire.
        var task = Task.Run(() => work(cts.Token)); // detached from the caller's context

        // The delay shares the caller's token, so a caller cancellation ends the wait at once and
        // is rethrown below instead of being reported as a hang.
        var winner = await Task.WhenAny(task, Task.Delay(HardTimeout, ct));
        if (ReferenceEquals(winner, task))
            return await task;

        ct.ThrowIfCancellationRequested(); // cancellation by the calling user prevails
        cts.Cancel();                      // also ask the stranded task, in case it is still listening
        // Observing the fault keeps a late driver exception from surfacing as an unobserved task
        // exception after the sync has been given up.
        _ = task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted); // observe it; never await it
        throw new DeviceHungException(L.F(
            "{0}: el reloj no terminó en {1:N0} s (acepta la conexión pero no responde). Se omite.",
            what, HardTimeout.TotalSeconds));
    }

    private async Task<SyncResult> SyncCoreAsync(int deviceId, bool clearAfterDownload, IProgress<string>? progress, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == deviceId, ct)
            ?? throw new InvalidOperationException(L.F("No existe el reloj {0}.", deviceId));

        progress?.Report(L.F("{0}: conectando a {1}:{2}...", device.Name, device.Host, device.Port));
        await using var dev = _drivers.Get(device.DriverId).Create();
        await dev.ConnectAsync(OptionsFor(device), ct);

        // Actual serial number/model: what the device reports takes precedence over the stored values.
        DeviceInfo? info = null;
        // A failed info read does not stop the sync; the stored serial number and model are kept.
        try { info = await dev.GetDeviceInfoAsync(ct); } catch (BiometricDeviceException) { /* not critical */ }
        if (info is not null)
        {
            // A null from the device keeps the stored value rather than erasing it.
            device.SerialNumber = info.SerialNumber ?? device.SerialNumber;
            device.Model = info.Model ?? device.Model;
        }

        progress?.Report(L.F("{0}: leyendo usuarios...", device.Name));
        var users = dev.Capabilities.HasFlag(BiometricCapabilities.ReadUsers)
            ? await dev.GetUsersAsync(ct)
            : Array.Empty<BiometricUser>();

        // Distinct keeps the Contains list in the employee query free of repeats.
        var foundIds = users.Select(u => u.UserId).Distinct().ToList();

        // Look up existing instead of Include(...): including both collections in one query
        // generates a cartesian join.
        var existing = await db.Employees
            .Where(e => foundIds.Contains(e.UserId))
            .ToDictionaryAsync(e => e.UserId, ct);

        var deviceUsers = await db.DeviceUsers
            .Where(x => x.DeviceId == deviceId)
            .ToDictionaryAsync(x => x.UserId, ct);

        int newUsers = 0;
        var now = DateTime.UtcNow;

        // The device may list a UserId more than once; only its first entry is used, so at most
        // one Employee and one DeviceUser row is added per id.
        foreach (var du in users.GroupBy(u => u.UserId).Select(g => g.First()))
        {
            if (!existing.TryGetValue(du.UserId, out var emp))
            {
                // An empty password from the device is stored as null.
                emp = new Employee
                {
                    UserId = du.UserId,
                    Name = du.Name,
                    Privilege = du.Privilege,
                    CardNumber = du.CardNumber,
                    Password = string.IsNullOrEmpty(du.Password) ? null : du.Password
                };
                db.Employees.Add(emp);
                existing[du.UserId] = emp;
                newUsers++;
            }
            else if (emp.Name.StartsWith("NN-") && !du.Name.StartsWith("NN-"))
            {
                // This device does identify the employee: the real name replaces the provisional one.
                // One that does not, is never used to overwrite an existing name.
                emp.Name = du.Name;
                emp.UpdatedUtc = now;
            }

            if (deviceUsers.TryGetValue(du.UserId, out var link))
            {
                // The link's Uid is overwritten with the device's current internal id on every
                // sync.
                link.Uid = du.InternalId;
                link.LastSeenUtc = now;
            }
            else
            {
                db.DeviceUsers.Add(new DeviceUser
                {
                    DeviceId = deviceId,
                    UserId = du.UserId,
                    Uid = du.InternalId,
                    LastSeenUtc = now
                });
            }
        }

        progress?.Report(L.F("{0}: descargando marcas...", device.Name));
        var punches = await dev.GetAttendanceAsync(ct);

        // Fetch only the keys we actually need from the DB (this device, from the oldest
        // punch on) and deduplicate in memory, instead of asking the DB
        // "does this pair already exist?" once per punch.
        int added = 0;
        if (punches.Count > 0)
        {
            var min = TruncateToSecond(punches.Min(p => p.Timestamp));
            var existingPunches = await db.AttendanceLogs
                .Where(a => a.DeviceId == deviceId && a.Timestamp >= min)
                .Select(a => new { a.UserId, a.Timestamp })
                .ToListAsync(ct);

            var seen = existingPunches
                .Select(a => (a.UserId, a.Timestamp))
                .ToHashSet();
            foreach (var p in punches)
            {
                // Truncated to the second: the storage comparison does not distinguish
                // milliseconds, without it two punches of the same second were both added.
                var ts = TruncateToSecond(p.Timestamp);
                // Add returns false for a pair already stored or already met earlier in this
                // batch, so both kinds of repeat are skipped.
                if (!seen.Add((p.UserId, ts))) continue; // already known (in DB or repeated in this batch)
                db.AttendanceLogs.Add(new AttendanceLog
                {
                    DeviceId = deviceId,
                    UserId = p.UserId,
                    Timestamp = ts,
                    VerifyMode = p.VerifyMode,
                    VerifyCode = p.RawVerifyCode,
                    State = p.State,
                    WorkCode = p.WorkCode,
                    DownloadedUtc = now
                });
                added++;
            }
        }

        // This is stamped even when no user or punch is new.
        device.LastSyncUtc = now;

        progress?.Report(L.F("{0}: guardando {1} marcas nuevas...", device.Name, added));
        // Employees, device links, punches and LastSyncUtc are written in one SaveChanges; if it
        // throws, the clock is never cleared.
        await db.SaveChangesAsync(ct);

        // Delete from the clock only after the punches are saved and before disconnecting.
        if (clearAfterDownload && punches.Count > 0 &&
            dev.Capabilities.HasFlag(BiometricCapabilities.ClearAttendance))
        {
            progress?.Report(L.F("{0}: borrando marcas del reloj...", device.Name));
            // This runs only after the save succeeded and only when something was downloaded. It
            // clears even if every punch was already stored, because those are all in the
            // database.
            await dev.ClearAttendanceAsync(ct);
        }

        await dev.DisconnectAsync(ct);

        return new SyncResult(
            DeviceId: deviceId,
            DeviceName: device.Name,
            UsersRead: users.Count,
            // reader users that had no employee row yet.
            NewEmployees: newUsers,
            PunchesRead: punches.Count,
            NewPunches: added,
            Info: info);
    }

    // Punch precision is one second: making it equal here keeps the comparison against storage and
    // within the same batch consistent.
    private static DateTime TruncateToSecond(DateTime t) =>
        new(t.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, t.Kind);
}
