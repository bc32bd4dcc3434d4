/*
 * Builds the live data for today's attendance dashboard. RefreshAsync opens a fresh database
 * context and runs TodaySummary and then TodayCharts on it. It copies their results into
 * observable properties and collections, checks whether each device is online, and rebuilds the
 * alerts from those states. StartAutoRefresh runs a background PeriodicTimer loop that goes back
 * to the Avalonia UI thread both to ask whether the page is visible and to call RefreshAsync, so
 * collection changes are made on that thread. IsLoading keeps a timer refresh and a command
 * refresh from overlapping.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Localization = CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Automation;
using CyriLin.Data.Reports;
using Avalonia.Threading;
namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Live workforce snapshot for today. <see cref="StartAutoRefresh"/> polls it
/// while the page is open.
/// </summary>
public partial class TodayViewModel : ObservableObject
{
    /// <summary>
    /// At 60 seconds a visible page refreshes once a minute, and a hidden one on every fifth tick,
    /// which is every five minutes.
    /// </summary>
    public static readonly TimeSpan AutoRefreshEvery = TimeSpan.FromSeconds(60);

    private readonly IDbContextFactory<CyriLinDbContext> db;
    private readonly StatusViewModel status;
    /// <summary>
    /// Cancellation source of the polling loop that is running now; each StartAutoRefresh call
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _loop;

    public TodayViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status)
    {
        this.db = db;
        this.status = status;
        // On a language change, the texts built from localized templates are raised again. Alerts
        // are rebuilt only once a refresh has filled Devices.
        Core.Localization.L.Changed += () =>
        {
            OnPropertyChanged(nameof(PresentDetail));
            OnPropertyChanged(nameof(DevicesDetail));
            OnPropertyChanged(nameof(AlertsTitle));
            if (Devices.Count > 0) RefreshAlerts();
            DayText = DateTime.Today.ToString("D");
        };
    }

    public ObservableCollection<RecentPunchRow> Recent { get; } = new();
    public ObservableCollection<DeviceStatusRow> Devices { get; } = new();
    public ObservableCollection<AbsentEmployee> Absent { get; } = new();
    public ObservableCollection<AlertRow> Alerts { get; } = new();

    [ObservableProperty] private IReadOnlyList<ChartPoint>? _arrivals;
    [ObservableProperty] private string? _shiftStartLabel;
    [ObservableProperty] private IReadOnlyList<ChartPoint>? _attendanceRing;
    [ObservableProperty] private IReadOnlyList<ChartPoint>? _trend;
    [ObservableProperty] private int _onTime;
    [ObservableProperty] private int _lateToday;
    [ObservableProperty] private int _absentToday;
    [ObservableProperty] private int _excusedToday;
    [ObservableProperty] private int _notYetToday;
    /// <summary>
    /// Raises HasAlerts and AlertsTitle whenever RefreshAlerts stores a new count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAlerts), nameof(AlertsTitle))]
    private int _alertCount;
    [ObservableProperty] private string _ringCenter = "0%";
    [ObservableProperty] private int _present;
    [ObservableProperty] private int _absentCount;
    [ObservableProperty] private int _activeEmployees;
    [ObservableProperty] private int _punchesToday;

    /// <summary>Attendance colors for the donut/cards, in display order.</summary>
    public static IReadOnlyList<string> RingColors { get; } =
        ["#22C55E", "#F59E0B", "#EF4444", "#8B5CF6", "#94A3B8"];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DevicesOnlineText))]
    private int _devicesOnline;

    /// <summary>
    /// DevicesOnlineText divides by Devices.Count, which also counts devices whose state is
    /// unknown. For example, 3 online, 1 offline and 1 unknown shows "3 / 5".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DevicesOnlineText), nameof(HasDevicesOffline), nameof(DevicesTone))]
    private int _devicesOffline;

    public bool HasAlerts => AlertCount > 0;
    public string AlertsTitle => AlertCount == 1 ? Core.Localization.L.T("1 alerta") : Core.Localization.L.F("{0} alertas", AlertCount);

    /// <summary>"online / total" device label.</summary>
    public string DevicesOnlineText => $"{DevicesOnline} / {Devices.Count}";

    public bool HasDevicesOffline => DevicesOffline > 0;
    public string DevicesTone => HasDevicesOffline ? "red" : "teal";
    public string PresentDetail => Core.Localization.L.F("de {0} empleados activos", ActiveEmployees);
    public string DevicesDetail => DevicesOffline > 0
        ? Core.Localization.L.F("{0} sin respuesta", DevicesOffline)
        : Core.Localization.L.T("todos responden");

    /// <summary>
    /// PresentDetail and DevicesDetail are computed properties, so these hooks raise them by hand
    /// when the values they read change.
    /// </summary>
    partial void OnActiveEmployeesChanged(int value) => OnPropertyChanged(nameof(PresentDetail));
    partial void OnDevicesOfflineChanged(int value) => OnPropertyChanged(nameof(DevicesDetail));

    [ObservableProperty] private string _updatedText = "";
    [ObservableProperty] private string _dayText = "";
    [ObservableProperty] private bool _autoRefresh = true;
    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// Cancels any earlier loop first, so a second call does not leave two loops polling. The loop
    /// ends when its token is cancelled, because WaitForNextTickAsync then throws inside the
    /// discarded task.
    /// </summary>
    public void StartAutoRefresh(Func<bool> isVisible)
    {
        _loop?.Cancel();
        _loop = new CancellationTokenSource();
        var ct = _loop.Token;
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(AutoRefreshEvery);
            var ticks = 0;

            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // The tick count keeps rising even while refreshes run. When AutoRefresh is off, a
                // visible page is still refreshed on ticks 5, 10, 15 and so on.
                ticks++;
                // The isVisible callback always runs on the UI thread, never on the timer's pool
                // thread.
                var visible = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(isVisible);

                // Re-query every tick while on this page, or once every five
                // ticks while just kept warm in the background.
                if ((AutoRefresh && visible) || ticks % 5 == 0)
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(RefreshAsync);
            }
        }, ct);
    }

    /// <summary>
    /// Cancelling makes the pending wait end, which stops the loop.
    /// </summary>
    public void StopAutoRefresh() => _loop?.Cancel();

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // A call that comes in while a refresh is still running returns at once. Because callers
        // run on the UI thread, this check and the set below cannot interleave.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            await using var ctx = await db.CreateDbContextAsync();
            var result = await TodaySummary.RunAsync(ctx, DateTime.Now, 15);
            ActiveEmployees = result.ActiveEmployees;
            Present = result.Present;
            AbsentCount = result.AbsentCount;
            PunchesToday = result.PunchesToday;
            DayText = DateTime.Today.ToString("D");

            Recent.Clear();
            // Only the ten newest punch rows are shown, however many the summary returns.
            foreach (var p in result.Recent.Take(10))
                Recent.Add(new RecentPunchRow(p.Timestamp.ToString("HH:mm:ss"), p.UserId, p.Name, p.Device, p.Method));

            Absent.Clear();
            foreach (var a in result.Absent) Absent.Add(a);

            Devices.Clear();
            foreach (var d in result.Devices) Devices.Add(new DeviceStatusRow(d));

            UpdatedText = Core.Localization.L.F("Actualizado a las {0:HH:mm:ss}", DateTime.Now);

            // The charts query reuses the same context before it is disposed at the end of the try
            // block.
            var charts = await TodayCharts.RunAsync(ctx, DateTime.Now);
            Arrivals = charts.Arrivals;
            ShiftStartLabel = charts.ShiftStartLabel;
            OnTime = charts.OnTime;
            LateToday = charts.Late;
            AbsentToday = charts.Absent;
            ExcusedToday = charts.Excused;
            NotYetToday = charts.NotYet;
            AttendanceRing =
            [
                new ChartPoint("ok", charts.OnTime), new ChartPoint("late", charts.Late),
                new ChartPoint("absent", charts.Absent), new ChartPoint("excused", charts.Excused),
                new ChartPoint("notyet", charts.NotYet)
            ];
            // The ring centre shows on time plus late as a share of all five groups. For example,
            // 12 on time, 3 late and 5 in other groups gives 15/20 = 75%. With no people at all it
            // shows a dash.
            var total = charts.OnTime + charts.Late + charts.Absent + charts.Excused + charts.NotYet;
            RingCenter = total == 0 ? "—" : $"{Math.Round(100.0 * (charts.OnTime + charts.Late) / total)}%";
            Trend = charts.Trend;

            DepartmentRows.Clear();
            foreach (var d in charts.Departments) DepartmentRows.Add(d);

            // Online state per device. Push readers are known the instant they
            // last checked in; only manual devices are health-checked live.
            var pushState = result.Devices
                .Where(x => x.IsPush).ToDictionary(x => x.DeviceId, x => x.PushOnline(DateTime.UtcNow));
            // The checks run concurrently, and each device without a push state is probed with a
            // 2-second limit. A duplicate push DeviceId makes ToDictionary throw, which the catch
            // below reports.
            await Task.WhenAll(Devices.Select(async d =>
                d.Online = pushState.TryGetValue(d.DeviceId, out var push) ? push
                    : await TodaySummary.IsOnlineAsync(d.Host, d.Port, TimeSpan.FromSeconds(2))).ToList());
            // Online can be null, and such devices are counted in neither total.
            DevicesOnline = Devices.Count(d => d.Online == true);
            DevicesOffline = Devices.Count(d => d.Online == false);
            RefreshAlerts();
        }
        catch (Exception ex)
        {
            // Any failure is shown through the status bar using the innermost exception message.
            // Collections cleared before the failure stay as they were left.
            status.Error(Core.Localization.L.F("No se pudo actualizar el tablero: {0}", ex.GetBaseException().Message));
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Combines the saved scheduler status and settings with the current device states into a new
    /// alert list, replacing the old one.
    /// </summary>
    private void RefreshAlerts()
    {
        var state = SchedulerStore.LoadStatus();
        var settings = SchedulerStore.LoadSettings();
        var built = CyriLin.Data.Automation.Alerts.Build(
            Devices.Select(d => new DeviceLiveState(d.DeviceId, d.Name, d.Online)),
            state, settings, DateTime.UtcNow);
        Alerts.Clear();
        foreach (var a in built) Alerts.Add(new AlertRow(a.Kind, a.Message));
        AlertCount = Alerts.Count;
    }
    /// <summary>
    /// Filled by RefreshAsync from the departments in the chart results.
    /// </summary>
    public ObservableCollection<DepartmentAttendance> DepartmentRows { get; } = new();
}
