/*
 * Runs one scheduled pass that downloads punches from each active TCP device, one at a time in
 * name order, and then saves a run status and logs a summary. An exclusive lock file keeps two
 * passes from overlapping. RunOnceAsync reads the device list, builds one AttendanceSyncService
 * that every device shares, and calls DownloadDeviceAsync for each device, reporting through the
 * optional callbacks. DownloadDeviceAsync keeps retrying until it succeeds, the device hangs, or
 * RetryDelays runs out.
 */
using System.Net.Sockets;
using CyriLin.Core;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using Microsoft.EntityFrameworkCore;

namespace CyriLin.Data.Automation;

/// <summary>
/// Descarga las marcas de todos los relojes activos TCP y registra el estado,
/// con reintentos por reloj.
/// </summary>
public sealed class ScheduledDownloader
{
    /// <summary>
    /// The number of entries sets the retries. With the two defaults, a device gets up to three
    /// attempts: it waits 5 s after the first failure, 15 s after the second, and the third failure
    /// is final. An empty list allows a single attempt.
    /// </summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } =
        [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)];

    /// <summary>
    /// Passed to the sync service as HardTimeout for each device.
    /// </summary>
    public TimeSpan DeviceTimeout { get; init; } = TimeSpan.FromMinutes(3);

    private readonly DriverRegistry _drivers;
    private readonly IDbContextFactory<CyriLinDbContext> _dbFactory;
    private readonly SchedulerLog _log;
    private readonly string? _statusFile;
    private readonly string? _lockFile;

    public ScheduledDownloader(DriverRegistry drivers,
        IDbContextFactory<CyriLinDbContext> dbFactory,
        SchedulerLog log,
        string? statusFile = null, string? lockFile = null)
    {
        _drivers = drivers;
        _dbFactory = dbFactory;
        _log = log;
        _statusFile = statusFile;
        _lockFile = lockFile;
    }

    public async Task<SchedulerStatus?> RunOnceAsync(SchedulerSettings settings,
        string runner, IProgress<string>? progress = null, CancellationToken ct = default,
        Action<IReadOnlyList<string>>? onDevices = null,
        Action<string, int, int>? onStarting = null,
        Action<DeviceRunResult>? onDone = null)
    {
        // Un archivo de bloqueo que el sistema elimina al cerrarse: si otra
        // ejecución ya lo tiene abierto, esta vuelta se omite.
        var lockPath = _lockFile ?? SchedulerPaths.LockFile;
        FileStream guard;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
            // FileShare.None makes a second open throw IOException while this handle lives, and
            // DeleteOnClose removes the file once guard is disposed.
            guard = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException)
        {
            _log.Write(L.T("Otra descarga ya está en curso; se omite esta vuelta."));
            // Null means the pass was skipped, and no status is written.
            return null;
        }

        await using (guard)
        {
            var runStart = DateTime.UtcNow;
            _log.Write(L.F("Inicio de descarga ({0}).", runner));

            List<(int Id, string Name)> devices;
            {
                // The context is disposed at the end of this block, before any device download
                // starts.
                await using var db = await _dbFactory.CreateDbContextAsync(ct);
                // The anonymous projection runs in the query, and the tuples are built in memory
                // after ToListAsync.
                devices = (await db.Devices.AsNoTracking()
                    .Where(d => d.IsActive && d.Protocol == DeviceProtocol.Tcp)
                    .OrderBy(d => d.Name)
                    .Select(d => new { d.Id, d.Name })
                    .ToListAsync(ct))
                    .Select(d => (d.Id, d.Name))
                    .ToList();
            }

            var sync = new AttendanceSyncService(_drivers, _dbFactory)
            { HardTimeout = DeviceTimeout };
            var results = new List<DeviceRunResult>();

            onDevices?.Invoke(devices.Select(d => d.Name).ToList());

            for (int idx = 0; idx < devices.Count; idx++)
            {
                // Cancellation is checked between devices. It throws out of the run, so no status
                // is saved.
                ct.ThrowIfCancellationRequested();
                var (id, name) = devices[idx];
                onStarting?.Invoke(name, idx + 1, devices.Count);
                var r = await DownloadDeviceAsync(sync, id, name, settings, progress, ct);
                results.Add(r);
                onDone?.Invoke(r);
            }

            // Loading the stored status first keeps any fields not listed here. NextRunUtc is the
            // end time plus the interval.
            var status = SchedulerStore.LoadStatus(_statusFile) with
            {
                LastRunStartUtc = runStart,
                LastRunEndUtc = DateTime.UtcNow,
                NextRunUtc = DateTime.UtcNow + settings.Interval,
                Runner = runner,
                Devices = results
            };
            // A failed save is only logged, and the status is still returned.
            try { SchedulerStore.SaveStatus(status, _statusFile); }
            catch (Exception ex) { _log.Write(L.F("No se pudo guardar el estado: {0}", ex.Message)); }

            _log.Write(L.F("Fin de descarga: {0} reloj(es), {1} con error, {2} marcas nuevas.",
                results.Count, results.Count(r => !r.Ok), results.Sum(r => r.NewPunches)));
            return status;
        }
    }

    private async Task<DeviceRunResult> DownloadDeviceAsync(AttendanceSyncService sync,
        int id, string name, SchedulerSettings settings,
        IProgress<string>? progress, CancellationToken ct)
    {
        int attempts = 0;
        while (true)
        {
            attempts++;
            try
            {
                progress?.Report(L.F("{0}: descargando (intento {1})...", name, attempts));
                var r = await sync.SyncAsync(id, settings.ClearAfterDownload, progress, ct);

                // Porcentaje de la memoria de marcas ocupada, si el reloj lo informa.
                int? memoryPercent = r.Info?.AttendanceCount is { } used
                                     && r.Info.AttendanceCapacity is { } cap && cap > 0
                    ? (int)Math.Round(used * 100.0 / cap)
                    : null;

                var detail = L.F("{0} nuevas de {1}", r.NewPunches, r.PunchesRead);
                _log.Write($"{name}: OK {detail} ({L.F("intentos: {0}", attempts)})");
                return new DeviceRunResult(id, name, true, r.NewPunches, r.PunchesRead,
                    attempts, detail, DateTime.UtcNow)
                { MemoryPercent = memoryPercent };
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter lets a cancellation requested through ct propagate. Any other
                // exception, including an OperationCanceledException raised while ct is not
                // cancelled, counts as a failed attempt.
                string msg = ex.GetBaseException().Message;
                _log.Write($"{name}: " + L.F("error en el intento {0}: {1}", attempts, msg));
                // Un reloj colgado no se reintenta: se pasa al siguiente.
                if (ex is DeviceHungException || attempts > RetryDelays.Count)
                {
                    // A failed result reports zero new and zero read punches.
                    return new DeviceRunResult(id, name, false, 0, 0, attempts, msg, DateTime.UtcNow);
                }
                // The attempt number minus one picks the delay. Attempt 1 uses RetryDelays[0].
                // Cancelling ct during the wait ends the whole run.
                await Task.Delay(RetryDelays[attempts - 1], ct);
            }
        }
    }
}
