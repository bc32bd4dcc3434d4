using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Automation;
using CyriLin.Data.Licensing;
using CyriLin.Drivers.ZKTeco;
using CyriLin.Service.Push;
using Dravonix.Licencias.Cliente;

namespace CyriLin.Service;

/// <summary>
/// El trabajo del servicio de descarga. Cada 30 s relee la configuración del Programador y, en modo
/// <see cref="AutoDownloadMode.Service"/>, descarga las marcas cuando se cumple el intervalo, ajusta la
/// hora de los relojes una vez al día y atiende a los relojes PUSH. Nada se descarga sin licencia: la
/// puerta <see cref="LicenseGate"/> sigue a la licencia que la app publica en la base
/// (<see cref="SharedLicense"/>).
/// </summary>
public sealed class ServiceWorker : BackgroundService
{
    /// <summary>Quién hizo la descarga, tal como lo guarda el estado y lo muestra la app.</summary>
    public const string Runner = "Servicio";

    private readonly string? _settingsFile;
    private readonly string? _statusFile;
    private readonly string? _lockFile;
    private readonly SchedulerLog _log;
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly DriverRegistry _drivers;
    private readonly PushServerController _push;
    private readonly LicenseOptions _license = BiometricoLicense.Options();
    private bool _allowed;

    /// <summary>
    /// The database comes from the settings read here; a change of database takes a restart of the
    /// service. Null paths are the shared ones (<see cref="SchedulerPaths"/>).
    /// </summary>
    public ServiceWorker(string? settingsFile = null, string? statusFile = null,
        string? lockFile = null, string? logFolder = null)
    {
        _settingsFile = settingsFile;
        _statusFile = statusFile;
        _lockFile = lockFile;
        _log = new SchedulerLog(logFolder);
        _db = new SettingsDbContextFactory(SchedulerStore.LoadSettings(settingsFile));
        _drivers = new DriverRegistry([new ZkTecoDriver(), new PushDriver(_db)]);
        _push = new PushServerController(_db, _log);
        // Closed until the shared licence has been read and allows use.
        LicenseGate.IsAllowed = () => _allowed;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.Write(L.T("Servicio iniciado."));
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            do
            {
                try { await RunCycleAsync(ct); }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    _log.Write("Servicio: " + ex.GetBaseException().Message);
                }
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
        await _push.DisposeAsync();
        _log.Write(L.T("Servicio detenido."));
    }

    /// <summary>
    /// Una vuelta: la licencia, el servidor PUSH y, en modo servicio, la descarga si ya pasó el
    /// intervalo desde la última (la haya hecho la app o el servicio) y la hora del día.
    /// </summary>
    public async Task RunCycleAsync(CancellationToken ct = default)
    {
        var s = SchedulerStore.LoadSettings(_settingsFile);
        await using (var db = await _db.CreateDbContextAsync(ct))
            _allowed = (await SharedLicense.CheckAsync(db, _license, DateTimeOffset.UtcNow, ct: ct)).Allowed;
        await _push.ReconcileAsync(s, s.Mode == AutoDownloadMode.Service, ct);
        if (s.Mode != AutoDownloadMode.Service) return;
        var last = SchedulerStore.LoadStatus(_statusFile).LastRunEndUtc;
        if (last is null || DateTime.UtcNow - last >= s.Interval)
            await new ScheduledDownloader(_drivers, _db, _log, _statusFile, _lockFile).RunOnceAsync(s, Runner, ct: ct);
        await DailyTasks.RunIfDueAsync(_drivers, _db, s, _log, ct, _statusFile);
    }
}
