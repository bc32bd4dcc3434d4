using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Core.Localization;
using CyriLin.Enrollment.Services;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Result line: success (Ok = true), failure (false) or info (null).</summary>
public sealed record ProgressLine(string Text, bool? Ok)
{
    public string Mark => Ok is true ? "✓" : Ok is false ? "✗" : "•";
    /// <summary>
    /// A new brush is built on every read. A null Ok falls back to the shared white brush.
    /// </summary>
    public Avalonia.Media.IBrush Brush => Ok is true ? new SolidColorBrush(Color.Parse("#4ADE80")) :
                                         Ok is false ? new SolidColorBrush(Color.Parse("#F87171")) : Brushes.White;
}

/// <summary>
/// Process modal: dark scrim + progress + detail and success/fail log.
/// While running, the modal cannot be closed manually; when it finishes with errors, a manual close button appears.
/// Methods are thread-safe: they can be called from any thread and are marshalled to the UI thread.
/// Flow: Begin -> (Step|Ok|Fail|Note)+ -> FinishAsync. After an automatic close Begin can be called again.
/// </summary>
public partial class ProgressOverlayViewModel : ObservableObject
{
    public ObservableCollection<ProgressLine> Lines { get; } = new();

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _current = "";
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private string _summary = "";

    /// <summary>Running (cannot be closed): inverse of IsFinished.</summary>
    public bool IsRunning => !IsFinished;
    /// <summary>
    /// IsRunning and ShowClose are computed, so changes here must raise their notifications or the
    /// bound view keeps stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowClose), nameof(IsRunning))]
    private bool _isFinished;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowClose))]
    private bool _hasErrors;

    /// <summary>Close button: only when finished with errors.</summary>
    public bool ShowClose => IsFinished && HasErrors;

    /// <summary>Pause to show the result before closing automatically after a finish without errors.</summary>
    public TimeSpan AutoCloseDelay { get; set; } = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// On the UI thread the action runs at once. From any other thread it is queued, and the call
    /// returns before the change is applied. Calls posted from one thread keep their order.
    /// </summary>
    private static void OnUi(Action a)
    {
        if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Post(a);
    }

    /// <summary>Starts a new process: resets the state and opens the modal.</summary>
    public void Begin(string title) => OnUi(() =>
    {
        Title = title;
        Current = Detail = Summary = "";
        Lines.Clear();
        HasErrors = IsFinished = false;
        IsOpen = true;
    });

    /// <summary>Current phase (replaces the line above the progress bar).</summary>
    public void Step(string text) => OnUi(() =>
    {
        Current = text;
        Detail = "";
    });

    /// <summary>Detail of the current operation (3/10...).</summary>
    public void SetDetail(string text) => OnUi(() => Detail = text);

    /// <summary>Writes a success line.</summary>
    public void Ok(string text) => OnUi(() => Lines.Add(new ProgressLine(text, true)));

    /// <summary>Writes a neutral (info) line.</summary>
    public void Note(string text) => OnUi(() => Lines.Add(new ProgressLine(text, null)));

    /// <summary>Writes an error: the process will end with a close button.</summary>
    public void Fail(string text) => OnUi(() =>
    {
        Lines.Add(new ProgressLine(text, false));
        HasErrors = true;
    });

    /// <summary>
    /// Ends the process. Without errors the modal closes automatically after AutoCloseDelay;
    /// with errors it stays open with a close button.
    /// </summary>
    public async Task FinishAsync(string summary)
    {
        var tcs = new TaskCompletionSource<bool>();
        OnUi(() =>
        {
            Current = Detail = "";
            Summary = summary;
            IsFinished = true;
            // HasErrors is read on the UI thread after any Fail queued earlier from the same
            // thread, so the decision sees every failure reported before the finish.
            tcs.SetResult(HasErrors);
        });
        if (!await tcs.Task)
        {
            await Task.Delay(AutoCloseDelay);
            // The flags are checked again after the pause. A Begin or Fail during the delay
            // changes them, and the modal then stays open.
            OnUi(() => { if (IsFinished && !HasErrors) IsOpen = false; });
        }
    }

    /// <summary>
    /// Generated as CloseCommand. It only hides the modal; the next Begin resets the rest.
    /// </summary>
    [RelayCommand]
    private void Close() => IsOpen = false;

    /// <summary>
    /// IDeviceProgress adapter: enrollment services report progress from a background thread;
    /// the template is a format with {0}=device, {1}=index, {2}=total.
    /// </summary>
    public IDeviceProgress ForDevices(string verbFormat) => new DeviceAdapter(this, verbFormat);

    private sealed class DeviceAdapter : IDeviceProgress
    {
        private readonly ProgressOverlayViewModel _vm;
        private readonly string _template;
        public DeviceAdapter(ProgressOverlayViewModel vm, string format) => (_vm, _template) = (vm, format);
        public void Starting(string deviceName, int index, int total) =>
            _vm.Step(L.F(_template, deviceName, index, total));
        public void Finished(DeviceResult r)
        {
            // The device name prefixes each line so that results from several devices can be told
            // apart. A failure also keeps the modal open with a close button.
            if (r.Success) _vm.Ok(r.DeviceName + ": " + r.Message);
            else _vm.Fail(r.DeviceName + ": " + r.Message);
        }
    }
}
