using Avalonia.Threading;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Ejecuta una acción después de una pausa sin recibir nuevas llamadas (para no recargar la
/// lista en cada tecla de la búsqueda).
/// </summary>
public sealed class Debouncer
{
    private readonly Func<Task> _action;
    private readonly int _ms;
    private CancellationTokenSource? _cts;

    public Debouncer(Func<Task> action, int milliseconds = 350)
    {
        _action = action;
        _ms = milliseconds;
    }

    public void Trigger()
    {
        // Cancelling the pending wait on each call means the action runs only once, after the last
        // call followed by a quiet pause.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        Task.Delay(_ms, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            // The delay finishes on a pool thread, so the action is posted back to the UI thread.
            Dispatcher.UIThread.Post(() => _ = _action());
        }, TaskScheduler.Default);
    }
}
