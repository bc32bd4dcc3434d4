using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Core.Localization;
using CyriLin.Desktop.Views;
using System.Collections.ObjectModel;
using System.Threading;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Overlay con el progreso de una sincronización manual: un renglón por reloj, el total de
/// checadas nuevas y un avance medido sobre los relojes de la corrida. Si termina sin
/// errores se cierra solo tras <see cref="AutoCloseDelay"/>.
/// </summary>
public partial class SyncSessionViewModel : ObservableObject
{
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = "";

    // Total global medido (relojes) y el desglose del paso actual dentro de él.
    [ObservableProperty] private string _current = "";          // renglón grande
    [ObservableProperty] private string _detail = "";           // paso actual
    [ObservableProperty] private string _summary = "";          // "Listo: …"
    [ObservableProperty] private double _progress;              // 0–100

    /// <summary>Relojes de la corrida en curso con su estado.</summary>
    public ObservableCollection<ClockSyncNode> Clocks { get; } = new();

    /// <summary>Renglones del log: uno por reloj terminado o fallido.</summary>
    public ObservableCollection<ProgressLine> Lines { get; } = new();

    [ObservableProperty] private int _totalReceived;            // checadas nuevas hasta ahora

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRunning), nameof(ShowClose))]
    private bool _isFinished;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowClose))]
    private bool _hasErrors;                                    // la corrida tuvo algún error

    [ObservableProperty] private bool _showLog;                 // desplegar mensajes detallados

    public DateTime LastReceived { get; private set; }          // última vez que llegó una checada

    public string ServerName { get; } = Environment.MachineName;

    /// <summary>
    /// Tiempo entre "Listo" y el cierre solo, cuando no hubo errores. Se puede ajustar antes
    /// de la corrida.
    /// </summary>
    public TimeSpan AutoCloseDelay { get; set; } = TimeSpan.FromSeconds(2);

    // CancellationTokenSource nuevo por corrida: cancelar la corrida anterior no deja la nueva
    // "ya cancelada".
    private CancellationTokenSource _cts = new();

    /// <summary>Token de cancelación de la corrida en curso.</summary>
    public CancellationToken Token => _cts.Token;

    public bool IsRunning => !IsFinished;      // el botón Cancelar se muestra solo en marcha
    public bool ShowClose => IsFinished;       // y el de Cerrar solo al final.

    /// <summary>Ícono propio ("descargar" = flecha abajo) del encabezado del modal.</summary>
    public static IImage? TitleIcon => NavIcons.Get("download");

    /// <summary>
    /// On the UI thread the action runs inline. Otherwise it is posted and runs later, so callers
    /// never wait for it.
    /// </summary>
    private static void OnUi(Action a)
    {
        if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Post(a);
    }

    /// <summary>Inicia una corrida nueva con la lista de relojes ya conocida.</summary>
    public void Begin(string title, IEnumerable<string> clocks)
        => OnUi(() =>
        {
            // When Begin is called off the UI thread this only runs once posted. Until then Token
            // still returns the previous run's token.
            _cts = new CancellationTokenSource();
            Title = title;
            // The chained assignment clears all three texts.
            Current = Detail = Summary = "";
            Progress = 0;
            TotalReceived = 0;
            HasErrors = IsFinished = false;
            Lines.Clear();
            Clocks.Clear();
            foreach (var c in clocks) Clocks.Add(new ClockSyncNode(c));
            IsOpen = true;
        });

    /// <summary>Reemplaza la lista de relojes de la corrida en curso.</summary>
    public void SetClocks(IEnumerable<string> clocks)
        => OnUi(() =>
        {
            // Fresh nodes lose any state from earlier reports. Progress is not recomputed until
            // the next Connecting, Done or Fail.
            Clocks.Clear();
            foreach (var c in clocks) Clocks.Add(new ClockSyncNode(c));
        });

    /// <summary>
    /// The first clock with a matching name wins. Unknown names update no node, but callers still
    /// change the totals and lines.
    /// </summary>
    private ClockSyncNode? Node(string name) => Clocks.FirstOrDefault(c => c.Name == name);

    /// <summary>Un reloj entró en turno (x de N).</summary>
    public void Connecting(string name, int index, int total)
        => OnUi(() =>
        {
            var n = Node(name); if (n is not null) n.State = ClockSyncState.Connecting;
            Current = L.F("Descargando {0} ({1} de {2})…", name, index, total);
            Detail = "";
            UpdateProgress();
        });

    /// <summary>Texto del paso en curso; el reloj pasa de conectando a bajando.</summary>
    public void Report(string name, string text)
        => OnUi(() =>
        {
            Detail = text;
            // Only the Connecting state moves to Downloading, so a late report never overrides
            // Done or Error.
            var n = Node(name); if (n is not null && n.State == ClockSyncState.Connecting) n.State = ClockSyncState.Downloading;
        });

    /// <summary>Un reloj terminó (tal vez con 0 checadas nuevas: al día): renglón ✓ y avance.</summary>
    public void Done(string name, int newPunches, int read, string line)
        => OnUi(() =>
        {
            var n = Node(name);
            if (n is not null) { n.Count = newPunches; n.State = ClockSyncState.Done; }
            TotalReceived += newPunches;
            LastReceived = DateTime.UtcNow;
            Lines.Add(new ProgressLine(line, true));
            UpdateProgress();
        });

    /// <summary>Un reloj falló: renglón en rojo + se despliega el log de mensajes.</summary>
    public void Fail(string name, string message)
        => OnUi(() =>
        {
            var n = Node(name); if (n is not null) { n.Error = message; n.State = ClockSyncState.Error; }
            Lines.Add(new ProgressLine(name + ": " + message, false));
            HasErrors = true;
            ShowLog = true;
            UpdateProgress();
        });

    /// <summary>Llegaron N checadas de un reloj; el contador solo suma.</summary>
    public void Received(string name, int count)
        => OnUi(() =>
        {
            // This sets Downloading whatever the node's prior state was.
            var n = Node(name); if (n is not null) { n.State = ClockSyncState.Downloading; n.Count += count; }
            TotalReceived += count;
            LastReceived = DateTime.UtcNow;
        });

    // "X de N relojes": cuentan los que ya terminaron (Done/Error) + un avance suave de los
    // conectando/bajando (0,4 relojes c/u), contra el total MEDIDO, sin inventar un tiempo.
    private void UpdateProgress()
    {
        // With no clocks this avoids dividing by zero.
        if (Clocks.Count == 0) { Progress = 0; return; }
        int done = Clocks.Count(c => c.State is ClockSyncState.Done or ClockSyncState.Error);
        int active = Clocks.Count(c => c.State is ClockSyncState.Connecting or ClockSyncState.Downloading);
        // Worked example: with 5 clocks, 2 finished and 1 connecting, progress is 100 × (2 + 0.4)
        // / 5 = 48. Each active clock counts as 0.4 of a clock. The Math.Min(100) caps the result
        // at 100.
        Progress = Math.Min(100, 100.0 * (done + active * 0.4) / Clocks.Count);
    }

    public async Task FinishAsync(string summary)
    {
        var tcs = new TaskCompletionSource<bool>();
        OnUi(() =>
        {
            Current = Detail = "";
            Summary = summary;
            Progress = 100;
            IsFinished = true;
            tcs.SetResult(HasErrors);
        });
        // The result is HasErrors, read on the UI thread. When there were errors the overlay stays
        // open until Close is used.
        if (await tcs.Task) return;
        await Task.Delay(AutoCloseDelay);
        // The state is checked again after the delay because a Begin during the wait resets
        // IsFinished and HasErrors. That keeps a new run's overlay open.
        OnUi(() => { if (IsFinished && !HasErrors) IsOpen = false; });
    }

    [RelayCommand]
    private void Cancel()
    {
        // This only signals the token. The overlay stays in its running state until FinishAsync is
        // called.
        _cts.Cancel();
        Current = L.T("Cancelando… se termina el reloj en curso.");
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private void ToggleLog() => ShowLog = !ShowLog;
}

/// <summary>
/// Renglón de checada reciente del tablero; guarda además el idioma con que se armó.
/// </summary>
public sealed record RecentPunchRow(string Time, string UserId, string Name, string Device, string Verify)
{
    /// <summary>
    /// The language is captured once, when the row is created.
    /// </summary>
    public string Lang { get; init; } = L.Language;
}

/// <summary>Renglón del cuadro de prueba de relojes.</summary>
public sealed partial class DeviceStatusRow : ObservableObject
{
    public DeviceStatusRow(CyriLin.Data.Reports.DeviceToday d)
    {
        DeviceId = d.DeviceId; Name = d.Name; Host = d.Host; Port = d.Port;
        Punches = d.Punches; People = d.People;
        LastSync = d.LastSyncUtc is { } u ? u.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : L.T("Nunca");
    }

    public int DeviceId { get; }
    public string Name { get; }
    public string Host { get; }
    public int Port { get; }
    public int Punches { get; }
    public int People { get; }
    public string LastSync { get; }

    /// <summary>true = respondió la conexión, false = sin respuesta, null = se está comprobando.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText), nameof(IsOffline))]
    private bool? _online;

    public bool IsOffline => Online == false;

    /// <summary>
    /// A null value means the check is still in progress.
    /// </summary>
    public string StateText => Online == true ? L.T("En línea")
        : Online == false ? L.T("Sin respuesta") : L.T("comprobando…");
}
