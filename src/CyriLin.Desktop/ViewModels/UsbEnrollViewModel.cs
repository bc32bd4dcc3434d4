using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Core.Localization;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Usb;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Captura de huella con un lector USB de sobremesa (ZK9500). El flujo es el mismo que
/// <see cref="EnrollViewModel"/> (muestra a muestra + promedio), pero la huella sale del lector
/// de al lado, no de un dispositivo de red. El guardado lo pone el llamador.
/// </summary>
public partial class UsbEnrollViewModel : ObservableObject
{
    private readonly string _userId, _name;
    private readonly int _finger;
    private readonly string _fingerName;
    private readonly Func<IFingerprintScanner> _scannerFactory;
    private readonly Func<BiometricTemplate, Task<string>> _save;

    [ObservableProperty] private string _message;
    [ObservableProperty] private int _sample;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))] private bool _isRunning;
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private bool _done;

    private CancellationTokenSource? _cts;

    /// <param name="scannerFactory">
    /// Abre la sesión con el lector. Es una factoría y se llama en segundo plano: la pantalla no se
    /// cuelga mientras conecta.
    /// </param>
    /// <param name="save">Guarda la plantilla hecha del promedio y devuelve el texto del resultado.</param>
    public UsbEnrollViewModel(
        string userId, string name, int finger, string fingerName,
        Func<IFingerprintScanner> scannerFactory, Func<BiometricTemplate, Task<string>> save)
    {
        _userId = userId;
        _name = name;
        _finger = finger;
        _fingerName = fingerName;
        _scannerFactory = scannerFactory;
        _save = save;
        _message = L.T("Pulse Iniciar y ponga el dedo en el lector ZK9500.");
    }

    public string Title => L.F("Huella con lector USB — {0} {1}", _userId, _name);
    public string FingerText => L.F("Dedo: {0}", _fingerName);

    private bool CanStart => !IsRunning;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        IsRunning = true;
        IsError = false;
        // When the two minutes run out, the token cancels and the pass ends in the
        // OperationCanceledException branch, reported as a cancellation.
        _cts = new CancellationTokenSource(TimeSpan.FromMinutes(2)); // techo duro de la pasada
        try
        {
            IFingerprintScanner scanner;
            try
            {
                // Abrir el dispositivo y mirar si está aquí son llamadas que pueden tardar un poco:
                // fuera del hilo de pintura.
                scanner = await Task.Run(_scannerFactory);
                // The using disposes the reader on every exit, including the not-ready return and
                // exceptions; the save also happens before the reader is released.
                using (scanner)
                {
                    if (!scanner.IsReady)
                    {
                        Message = scanner.Status;
                        IsError = true;
                        return;
                    }

                    // Progress<T> created here on the UI thread posts its callbacks back to it,
                    // although EnrollAsync runs inside Task.Run.
                    var progress = new Progress<EnrollProgress>(p =>
                    {
                        Message = p.Message;
                        Sample = p.Sample;
                        // IsError reflects only the latest report, so a later non-error stage
                        // clears an earlier error.
                        IsError = p.Stage == EnrollStage.SampleRejected;
                    });

                    // La pasada entera (capturar y promediar) también fuera del hilo de UI.
                    var tpl = await Task.Run(
                        () => UsbFingerEnrollment.EnrollAsync(scanner, _userId, _finger, progress, _cts.Token));
                    // The save runs only after a full template is produced; its returned text
                    // replaces the progress message.
                    Message = await _save(tpl);
                    Done = true;
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                Message = L.T("Captura cancelada.");
                IsError = true;
            }
            catch (Exception ex)
            {
                Message = ex.GetBaseException().Message;
                IsError = true;
            }
        }
        finally
        {
            // Reset on every path so StartCommand becomes available again.
            IsRunning = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();
}
