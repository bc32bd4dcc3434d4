using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Core.Localization;
using CyriLin.Desktop.Views;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Una notificación flotante apilada, con su color e icono.</summary>
public sealed record ToastItem(string Message, bool IsError)
{
    public Avalonia.Media.IImage Icon => NavIcons.Get(IsError ? "cancel" : "check");
    public Avalonia.Media.IBrush Accent => Avalonia.Media.SolidColorBrush.Parse(IsError ? "#DC2626" : "#16A34A");
}

public partial class StatusViewModel : ObservableObject
{
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Notificaciones flotantes vigentes (más reciente al final). Los errores y los
    /// resultados de <see cref="Info"/> se muestran aquí; cada aviso dura 4-7 s y desaparece solo.</summary>
    public ObservableCollection<ToastItem> Toasts { get; } = new();

    public ProgressOverlayViewModel Overlay { get; } = new();
    public SyncSessionViewModel Sync { get; } = new();

    /// <summary>
    /// Only messages containing a result keyword also raise a toast; any other info message just
    /// updates Message.
    /// </summary>
    public void Info(string m) { Message = m; IsError = false; if (IsResult(m)) Toast(m, false); }
    public void Error(string m) { Message = m; IsError = true; Toast(m, true); }

    private static bool IsResult(string m)
    {
        // The match is a lowercase substring test, so a stem like "guardad" covers any ending and
        // any letter case.
        var low = m.ToLowerInvariant();
        return new[]
        {
            "guardad", "eliminad", "exportad", "autorizad", "quitad", "cread", "enviad",
            "descarga complet", "importad", "saved", "deleted", "exported", "authorized",
            "removed", "created", "sent", "imported",
        }.Any(low.Contains);
    }

    /// <summary>Agrega una notificación flotante. Máximo 3 visibles: la más antigua se retira si
    /// entra una cuarta. Thread-safe (posiciona en el hilo de UI). Se cierra sola o con su ✕.</summary>
    public void Toast(string message, bool isError)
    {
        // Toasts is bound to the view, so calls from other threads are re-posted to the UI thread
        // and return before the toast is added.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Toast(message, isError));
            return;
        }
        var item = new ToastItem(message, isError);
        Toasts.Add(item);
        while (Toasts.Count > 3) Toasts.RemoveAt(0);
        // ToastItem is a record, so Remove matches by message and kind and drops the first equal
        // toast. If it is already gone, nothing happens.
        Avalonia.Threading.DispatcherTimer.RunOnce(() => Toasts.Remove(item),
            TimeSpan.FromSeconds(isError ? 7 : 4));
    }

    /// <summary>Cierra una notificación al instante (ícono ×), sin esperar al timer.</summary>
    [RelayCommand]
    private void CloseToast(ToastItem? item)
    {
        if (item is not null) Toasts.Remove(item);
    }

    /// <summary>Barra de progreso GLOBAL (encabezado) para operaciones largas que no son una
    /// descarga de marcaciones. Mientras corre, <see cref="IsBusy"/> queda activo.</summary>
    public async Task RunWithProgressAsync(string title, Func<ProgressOverlayViewModel, Task> work)
    {
        IsBusy = true;
        Overlay.Begin(title);
        try { await work(Overlay); }
        catch (Exception ex) { Overlay.Fail(ex.GetBaseException().Message); Error(ex.GetBaseException().Message); }
        finally
        {
            IsBusy = false;
            // Work that already finished the overlay keeps its own closing text. Otherwise
            // HasErrors picks the text.
            if (!Overlay.IsFinished) await Overlay.FinishAsync(Overlay.HasErrors ? L.T("Terminó con errores.") : L.T("Listo."));
        }
    }

    /// <summary>Descarga GLOBAL de marcaciones (barra del encabezado) con cancelación. Mientras
    /// corre, <see cref="IsBusy"/> queda activo; al terminar, la sesión se cierra con su resultado.</summary>
    public async Task RunSyncAsync(string title, IEnumerable<string> clocks, Func<SyncSessionViewModel, CancellationToken, Task> work)
    {
        IsBusy = true;
        Sync.Begin(title, clocks);
        try
        {
            // Cancelling the session token ends here as OperationCanceledException. It is reported
            // through Info, not Error.
            await work(Sync, Sync.Token);
        }
        catch (OperationCanceledException)
        {
            // This finishes the session, so the finally block skips its own FinishAsync.
            await Sync.FinishAsync(L.T("Descarga cancelada."));
            Info(L.T("Descarga cancelada."));
        }
        catch (Exception ex) { Sync.Fail("", ex.GetBaseException().Message); Error(ex.GetBaseException().Message); }
        finally
        {
            IsBusy = false;
            if (!Sync.IsFinished) await Sync.FinishAsync(Sync.HasErrors ? L.T("Terminó con errores.") : L.T("Listo."));
        }
    }

    /// <summary>
    /// Same busy flag and error reporting, but without a progress bar.
    /// </summary>
    public async Task RunAsync(Func<Task> work)
    {
        IsBusy = true;
        try { await work(); }
        catch (Exception ex) { Error(ex.GetBaseException().Message); }
        finally { IsBusy = false; }
    }
}
