using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Automation;

/// <summary>
/// Tareas diarias de los relojes que no dependen de la descarga de marcas.
/// </summary>
public static class DailyTasks
{
    /// <summary>Tope por reloj: uno que acepta la conexión pero no contesta
    /// dejaría el bucle esperándolo para siempre.</summary>
    public static TimeSpan DeviceTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>¿Toca hoy la sincronía? Activada, cumplida la hora configurada
    /// y no hecha aún hoy: LastTimeSyncDay se compara contra el día civil de
    /// ahora.</summary>
    public static bool IsTimeSyncDue(SchedulerSettings s, SchedulerStatus status, DateTime now) =>
        s.TimeSyncEnabled
        && now.Hour >= Math.Clamp(s.TimeSyncHour, 0, 23)
        && status.LastTimeSyncDay != DateOnly.FromDateTime(now);

    /// <summary>Ajusta la hora si toca (ver <see cref="IsTimeSyncDue"/>). La
    /// sincronía guarda el día; si no, el tic de cada minuto la repetiría.</summary>
    public static async Task RunIfDueAsync(
        DriverRegistry drivers, IDbContextFactory<CyriLinDbContext> dbFactory,
        SchedulerSettings settings, SchedulerLog log,
        CancellationToken ct = default, string? statusFile = null)
    {
        // Status is reloaded on each call, so a day saved earlier stops repeats.
        if (!IsTimeSyncDue(settings, SchedulerStore.LoadStatus(statusFile), DateTime.Now)) return;
        await SyncAllClocksAsync(drivers, dbFactory, log, ct, statusFile);
    }

    /// <summary>
    /// Fija a cada reloj activo la hora de esta máquina. Un reloj caído o que
    /// no contesta se anota en el log y se sigue con el resto; cancelar aborta.
    /// Al terminar guarda el día de la sincronía.
    /// </summary>
    public static async Task<IReadOnlyList<TimeSyncResult>> SyncAllClocksAsync(
        DriverRegistry drivers, IDbContextFactory<CyriLinDbContext> dbFactory,
        SchedulerLog log, CancellationToken ct = default, string? statusFile = null,
        // El que llama ve cada reloj al empezar y cada resultado al terminar.
        Action<string, int, int>? onStarting = null, Action<TimeSyncResult>? onDone = null)
    {
        List<Device> devices;
        // The context is disposed before any clock is contacted; only the device list is kept.
        await using (var db = await dbFactory.CreateDbContextAsync(ct))
            devices = await db.Devices.AsNoTracking().Where(d => d.IsActive).OrderBy(d => d.Name)
                              .ToListAsync(ct);

        var results = new List<TimeSyncResult>();
        foreach (var d in devices)
        {
            // Position is 1-based: each pass adds exactly one result, so the third clock reports 3
            // of N.
            onStarting?.Invoke(d.Name, results.Count + 1, devices.Count);
            try
            {
                // The wait below enforces the timeout; on timeout this task is left running.
                var work = Task.Run(async () =>
                {
                    IBiometricDevice dev = drivers.Get(d.DriverId).Create();
                    await using var _ = dev;
                    await dev.ConnectAsync(AttendanceSyncService.OptionsFor(d), ct);
                    // Taken just before SetTimeAsync so the result message shows the time actually
                    // sent.
                    var now = DateTime.Now;
                    await dev.SetTimeAsync(now, ct);
                    await dev.DisconnectAsync(ct);
                    return now;
                }, CancellationToken.None);
                if (await Task.WhenAny(work, Task.Delay(DeviceTimeout, ct)) != work)
                {
                    // Sin contestar en el plazo: se anota y se sigue con el siguiente.
                    _ = work.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    // Checked first: if the delay ended by cancellation, the whole loop aborts
                    // instead of recording a hang.
                    ct.ThrowIfCancellationRequested();
                    throw new DeviceHungException(L.F(
                        "{0}: el reloj no terminó en {1:N0} s (acepta la conexión pero no responde). Se omite.",
                        d.Name, DeviceTimeout.TotalSeconds));
                }

                var now = await work;
                results.Add(new TimeSyncResult(d.Id, d.Name, true, L.F("Hora ajustada a {0:yyyy-MM-dd HH:mm:ss}", now)));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Caller cancellation is rethrown. Any other error, including driver errors rethrown by
                // awaiting the work, marks only this clock as failed.
                results.Add(new TimeSyncResult(d.Id, d.Name, false, ex.GetBaseException().Message));
            }
            onDone?.Invoke(results[^1]);
            log.Write($"{d.Name}: {(results[^1].Ok ? "OK" : "ERROR")} {results[^1].Message}");
        }

        // The day is saved even when every clock failed. If saving fails, the next due check runs
        // the sync again.
        try
        {
            // Reloaded here so other fields written meanwhile are kept; only LastTimeSyncDay
            // changes.
            SchedulerStore.SaveStatus(SchedulerStore.LoadStatus(statusFile) with
            { LastTimeSyncDay = DateOnly.FromDateTime(DateTime.Now) }, statusFile);
        }
        catch (Exception ex) { log.Write(L.F("No se pudo guardar el estado: {0}", ex.Message)); }
        return results;
    }
}
