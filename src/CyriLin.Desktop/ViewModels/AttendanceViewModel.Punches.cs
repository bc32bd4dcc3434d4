/*
 * Loads attendance punches into a bindable list, filtered by date range, clock and employee text,
 * and downloads new punches from the clocks. A search joins each punch to its employee by badge
 * and to any mobile-app evidence. It counts all matches but keeps only the newest MaxRows, shows
 * UTC times in local time, and measures a distance where a mobile punch has none stored. A
 * download syncs each active clock in turn, collects results and errors, raises Synced and then
 * runs the search again. An export writes the rows currently shown.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Localization;
using CyriLin.Data;

namespace CyriLin.Desktop.ViewModels;

public partial class AttendanceViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly AttendanceSyncService _sync;
    public StatusViewModel Status { get; }
    public ObservableCollection<AttendanceRow> Rows { get; } = [];
    /// <summary>
    /// The list starts with the all-clocks entry, which DeviceOptions.Clear in LoadDevicesAsync
    /// removes and adds back first.
    /// </summary>
    public ObservableCollection<DeviceOption> DeviceOptions { get; } = [AllDevices];

    /// <summary>
    /// Its null Id means no clock filter in SearchAsync and all active clocks in DownloadAsync.
    /// </summary>
    private static readonly DeviceOption AllDevices = new(null, "(Todos los relojes)");

    /// <summary>
    /// The search takes at most this many rows, and the export covers no more, since it writes only
    /// Rows. Summary says when more punches matched.
    /// </summary>
    public const int MaxRows = 20000;

    public AttendanceViewModel(IDbContextFactory<CyriLinDbContext> db, AttendanceSyncService sync, StatusViewModel status)
    {
        _db = db;
        _sync = sync;
        Status = status;
        // The default range is the last seven days through today, so on the 10th it covers the 3rd
        // to the 10th.
        From = DateTime.Today.AddDays(-7);
        To = DateTime.Today;
    }

    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private DeviceOption _selectedDevice = AllDevices;
    [ObservableProperty] private string _employeeFilter = "";
    private Debouncer? _typing;
    /// <summary>
    /// The debouncer is created on the first edit and reused, so edits go through it instead of
    /// each one starting a search directly.
    /// </summary>
    partial void OnEmployeeFilterChanged(string value) => (_typing ??= new Debouncer(() => SearchAsync(), 350)).Trigger();
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _clearAfterDownload;
    [RelayCommand]
    private Task QuickRange(string? key)
    {
        var (desde, hasta) = QuickRanges.Of(key, DateTime.Today);
        From = desde;
        To = hasta;
        return SearchAsync();
    }

    /// <summary>
    /// Awaited after the download loop and before the list refreshes.
    /// </summary>
    public event Func<Task>? Synced;

    public async Task LoadDevicesAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var list = await ctx.Devices.OrderBy(d => d.Name).Select(d => new DeviceOption(d.Id, d.Name)).ToListAsync();
        // The selected Id is kept before the list is rebuilt. The same clock is selected again if
        // it still exists, otherwise the all-clocks entry.
        var selected = SelectedDevice?.Id;
        DeviceOptions.Clear();
        DeviceOptions.Add(AllDevices);
        foreach (var d in list)
        {
            DeviceOptions.Add(d);
        }
        SelectedDevice = DeviceOptions.FirstOrDefault(o => o.Id == selected) ?? DeviceOptions[0];
    }

    [RelayCommand]
    public Task SearchAsync() => Status.RunAsync(async () =>
    {
        var id = SelectedDevice?.Id;
        var text = EmployeeFilter.Trim();
        // The filters are copied into locals before any await, so the query uses the values from
        // the moment of the call.
        var f = From; var t = To;
        await using var ctx = await _db.CreateDbContextAsync();
        var query = ctx.AttendanceLogs.AsNoTracking();
        if (id is not null)
        {
            query = query.Where(p => p.DeviceId == id);
        }
        if (f is not null)
        {
            query = query.Where(p => p.Timestamp >= f.Value.Date);
        }
        if (t is not null)
        {
            // The end bound is the last second of the To day. With To on the 10th, punches up to
            // 23:59:59 on the 10th are included.
            query = query.Where(p => p.Timestamp <= t.Value.Date.AddDays(1).AddSeconds(-1));
        }
        // The person's name by the punch's badge, and the evidence of a punch from the mobile app.
        var joined = from p in query
                     join e in ctx.Employees on p.UserId equals e.UserId into people
                     from e in people.DefaultIfEmpty()
                     join x in ctx.PunchEvidence on p.Id equals x.AttendanceLogId into evidence
                     from x in evidence.DefaultIfEmpty()
                     select new { p, Name = e == null ? null : e.Name, x };
        if (text.Length > 0)
        {
            // The text matches a badge exactly or part of a name. A punch whose badge has no
            // employee can only be found by its badge.
            joined = joined.Where(j => j.p.UserId == text || (j.Name != null && j.Name.Contains(text)));
        }

        // The count runs before Take, so Summary can report every match and not just the rows
        // shown.
        var total = await joined.CountAsync();
        var raw = await joined.OrderByDescending(j => j.p.Timestamp)
            .Select(j => new { j.p.Id, j.p.Timestamp, j.p.UserId, j.Name, Device = j.p.Device!.Name, j.p.VerifyMode, j.p.VerifyCode, j.p.State,
                IsMobile = j.x != null, Latitude = j.x == null ? null : j.x.Latitude, Longitude = j.x == null ? null : j.x.Longitude,
                Accuracy = j.x == null ? null : j.x.AccuracyMeters, SiteId = j.x == null ? null : j.x.SiteId,
                Distance = j.x == null ? null : j.x.DistanceMeters, OutOfZone = j.x != null && j.x.OutOfZone,
                Suspicious = j.x != null && j.x.Suspicion != null, Offline = j.x != null && j.x.CapturedOffline })
            .Take(MaxRows).ToListAsync();
        // All sites are loaded once and looked up by Id for each row in memory.
        var sites = await ctx.Sites.AsNoTracking().ToDictionaryAsync(s => s.Id);

        Rows.Clear();
        var shown = raw
            .Select(x =>
            {
                // UTC timestamps are shown in local time. Other kinds are used unchanged.
                var local = x.Timestamp.Kind == DateTimeKind.Utc ? DateTime.SpecifyKind(x.Timestamp.ToLocalTime(), DateTimeKind.Local) : x.Timestamp;
                // A mobile punch keeps the distance measured when it was made; a site assigned later is
                // measured now. A GPS accuracy that reaches across the edge makes the call doubtful.
                var site = x.SiteId is { } sid ? sites.GetValueOrDefault(sid) : null;
                // A distance is measured only when none is stored, the site is known and both
                // coordinates are present.
                var computed = x.Distance is null && site != null && x.Latitude is not null && x.Longitude is not null;
                var distance = computed
                    ? CyriLin.Data.Mobile.Geofences.DistanceMeters(site!.Latitude, site.Longitude, x.Latitude!.Value, x.Longitude!.Value)
                    : x.Distance;
                var doubtful = CyriLin.Data.Mobile.SelfService.IsDoubtful(distance, site?.RadiusMeters, x.Accuracy);
                // A missing name shows as "#" plus the badge. Out of zone is the stored flag, or a
                // measured distance beyond the site radius.
                return new AttendanceRow(local, x.UserId, x.Name ?? $"#{x.UserId}", x.Device,
                    CyriLin.Core.Abstractions.VerifyCodes.Describe(x.VerifyMode, x.VerifyCode), Labels.State(x.State),
                    x.Id, x.IsMobile, site?.Name, distance, x.OutOfZone || (computed && distance > site!.RadiusMeters),
                    x.Suspicious, x.Offline, doubtful, x.Latitude, x.Longitude, x.Accuracy, computed);
            }).ToList();
        foreach (var r in shown)
        {
            Rows.Add(r);
        }
        // With 25,000 matches, the summary reports the total and that the 20,000 most recent are
        // shown.
        Summary = total > shown.Count ? L.F("{0:N0} marcas en total — mostrando las {1:N0} más recientes; acote el período o el reloj para ver más.", total, shown.Count) : L.F("{0:N0} marcas.", total);
    });

    [RelayCommand]
    private async Task DownloadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var id = SelectedDevice?.Id;
        // Only active clocks are synced. If the selected clock is inactive, the list is empty and
        // the error below is shown.
        var q = ctx.Devices.Where(d => d.IsActive);
        if (id is not null)
        {
            q = q.Where(d => d.Id == id);
        }
        var devices = await q.OrderBy(d => d.Name).Select(d => new { d.Id, d.Name }).ToListAsync();
        if (devices.Count == 0)
        {
            Status.Error(L.T("No hay relojes activos. Agréguelos en la pestaña Relojes."));
            return;
        }

        await Status.RunSyncAsync(
            L.T("Descargar marcas de los relojes"),
            devices.Select(d => d.Name),
            async (s, ct) =>
            {
                var lines = new List<string>();
                var errores = new List<string>();
                var leidas = 0;
                var nuevas = 0;
                for (var i = 0; i < devices.Count; i++)
                {
                    // Cancellation is checked before each clock, so a cancel stops the run before
                    // the next one starts.
                    ct.ThrowIfCancellationRequested();
                    var d = devices[i];
                    s.Connecting(d.Name, i + 1, devices.Count);
                    try
                    {
                        // Clocks are synced one at a time. Progress messages are tagged with the
                        // clock's name.
                        var r = await _sync.SyncAsync(d.Id, ClearAfterDownload, new Progress<string>(m => s.Report(d.Name, m)), ct);
                        leidas += r.PunchesRead;
                        nuevas += r.NewPunches;
                        var linea = L.F("{0}: {1} nuevas de {2}", r.DeviceName, r.NewPunches, r.PunchesRead);
                        lines.Add(linea);
                        s.Done(d.Name, r.NewPunches, r.PunchesRead, linea);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // A cancel that was requested ends the whole run. Any other failure is
                        // recorded and the loop goes on to the next clock.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        errores.Add($"{d.Name}: {ex.GetBaseException().Message}");
                        s.Fail(d.Name, ex.GetBaseException().Message);
                    }
                }

                if (Synced is not null)
                {
                    await Synced();
                }
                // The search runs after the Synced handlers, so it reads the newly stored punches.
                await SearchAsync();

                var resumen = L.F("{0} marcas nuevas de {1} leídas en {2} reloj(es); {3} con error.", nuevas, leidas, devices.Count, errores.Count);
                // The detail lists the successful clocks first, then the errors.
                var detalle = string.Join(" · ", lines.Concat(errores));
                // A single failed clock makes the whole status an error, which shows the full
                // detail.
                if (errores.Count > 0)
                {
                    Status.Error(detalle);
                }
                else
                {
                    Status.Info(L.F("Descarga completa. {0}", detalle));
                }
                await s.FinishAsync(resumen);
            });
    }

    public async Task ExportCsvAsync(Stream stream)
    {
        var sb = new StringBuilder();
        sb.AppendLine(L.T("Fecha;Hora;Codigo;Nombre;Reloj;Verificacion;Tipo"));
        foreach (var d in Rows)
        {
            // Only the badge, name and clock are passed through Csv. Date, time, verification and
            // state are written as they are.
            sb.AppendLine(string.Join(';', d.Date, d.Time, Csv(d.UserId), Csv(d.Name), Csv(d.Device), d.Verify, d.State));
        }
        // The encoding writes a UTF-8 byte order mark. Disposing the writer also closes the stream
        // passed in.
        await using var w = new StreamWriter(stream, new UTF8Encoding(true));
        await w.WriteAsync(sb.ToString());
        Status.Info(L.F("Exportadas {0:N0} marcas.", Rows.Count));
    }

    /// <summary>
    /// A value with a semicolon or quote is wrapped in quotes, and its quotes are doubled. For
    /// example, Ana "Pepa" becomes "Ana ""Pepa""".
    /// </summary>
    private static string Csv(string s) => s.Contains(';') || s.Contains('"') ? $"\"{s.Replace("\"", "\"\"")}\"" : s;
}
