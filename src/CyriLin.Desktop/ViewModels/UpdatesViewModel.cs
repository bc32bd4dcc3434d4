/*
 * Backs an updates screen. It loads the update source, channel and startup-check flag when
 * constructed, validates and saves them, and checks for and installs a newer release through
 * UpdateService. RunCheckAsync stores any release it finds in _available and sets HasUpdate, which
 * enables InstallCommand; InstallAsync then downloads that same release. Status text goes through
 * Show, which sets Result and IsError together. A silent check shows nothing when the app is up to
 * date or on errors, and returns the notice text only when an update exists.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Core.Localization;
using CyriLin.Data.Diagnostics;
using CyriLin.Desktop.Services;
using Velopack;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Pantalla "Actualizaciones": el origen de las actualizaciones, el canal, y buscar/instalar a demanda.
/// @see CyriLin.Data.Diagnostics.UpdateSettings, CyriLin.Desktop.Services.UpdateService.
/// </summary>
public partial class UpdatesViewModel : ObservableObject
{
    /// <summary>
    /// Release found by the last check. It is cleared at the start of every check, so an earlier
    /// result is not kept once a new check begins.
    /// </summary>
    private UpdateInfo? _available;

    [ObservableProperty] private string _url = "";
    [ObservableProperty] private string _channel = "estable";
    [ObservableProperty] private bool _checkOnStartup = true;

    /// <summary>
    /// Changing HasUpdate re-evaluates InstallCommand, whose CanExecute reads this flag.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private bool _hasUpdate;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int _progress;
    [ObservableProperty] private string _result = "";
    [ObservableProperty] private bool _isError;

    public UpdatesViewModel()
    {
        var s = UpdateSettings.Load();
        Url = s.Url;
        Channel = s.Channel;
        CheckOnStartup = s.CheckOnStartup;
    }

    public string VersionText => L.F("Versión instalada: {0}", UpdateService.CurrentVersion);

    public string InstallText => UpdateService.IsInstalled
        ? L.T("La app está instalada: puede actualizarse sola.")
        : L.T("La app no corre desde el instalador (carpeta de compilación): las actualizaciones solo funcionan instalada.");

    /// <summary>Pregunta de confirmación para instalar (la pone la ventana).</summary>
    public Func<string, string, string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>
    /// Builds settings from the current fields with Url and Channel trimmed. Save, check and
    /// download all use it, so they all see the same values.
    /// </summary>
    private UpdateSettings Current() => new()
    {
        Url = Url.Trim(), Channel = Channel.Trim(), CheckOnStartup = CheckOnStartup
    };

    [RelayCommand]
    private void Save()
    {
        // Validation runs on the untrimmed fields, and a non-null message stops the save.
        var err = UpdateSettings.Validate(Url, Channel);
        if (err != null) { Show(err, true); return; }
        try
        {
            Current().Save();
            Show(L.T("Ajustes de actualización guardados."), false);
        }
        catch (Exception ex) { Show(ex.GetBaseException().Message, true); }
    }

    [RelayCommand]
    private Task Check() => RunCheckAsync(silent: false);

    /// <summary>
    /// Consulta el origen. <paramref name="silent"/> = arranque: no muestra nada sin cambios ni errores
    /// y devuelve el texto del aviso en vez de pintar en pantalla.
    /// </summary>
    public async Task<string?> RunCheckAsync(bool silent)
    {
        // Reset before any early return, so a skipped or failed check leaves Install disabled.
        HasUpdate = false;
        _available = null;
        if (string.IsNullOrWhiteSpace(Url))
        {
            if (!silent) Show(L.T("Escriba el origen de las actualizaciones."), true);
            return null;
        }
        var err = UpdateSettings.Validate(Url, Channel);
        if (err != null) { if (!silent) Show(err, true); return null; }
        // Checks are refused when the app is not running from an installation, and InstallText
        // carries the explanation.
        if (!UpdateService.IsInstalled)
        {
            if (!silent) Show(InstallText, true);
            return null;
        }

        IsBusy = true;
        try
        {
            if (!silent) Show(L.T("Buscando actualizaciones…"), false);
            // Task.Run keeps the query off the UI thread. A null result means there is no newer
            // release.
            _available = await Task.Run(() => UpdateService.CheckAsync(Current()));
            HasUpdate = _available != null;
            var text = _available != null
                ? L.F("Hay una versión nueva: {0}.", _available.TargetFullRelease.Version)
                : L.T("La app está al día.");
            // In silent mode only the new-version notice is shown; the up-to-date text stays
            // hidden.
            if (!silent || HasUpdate) Show(text, false);
            return HasUpdate ? text : null;
        }
        catch (Exception ex)
        {
            if (!silent) Show(L.F("No se pudo consultar el origen de actualizaciones: {0}", ex.GetBaseException().Message), true);
            return null;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(HasUpdate))]
    private async Task InstallAsync()
    {
        // Copied to a local, so later changes to _available do not affect this install.
        var info = _available;
        if (info == null) return;
        // With no confirmation callback set, installation proceeds without asking.
        if (ConfirmAsync != null && !await ConfirmAsync(L.T("Instalar actualización"),
                L.F("Se descargará la versión {0} y la app se reiniciará. Guarde lo que esté haciendo. ¿Continuar?", info.TargetFullRelease.Version),
                L.T("Actualizar")))
            return;

        IsBusy = true;
        try
        {
            Show(L.T("Descargando la actualización…"), false);
            // Each progress report is posted to the UI dispatcher before it updates Progress.
            await UpdateService.DownloadAndRestartAsync(Current(), info,
                p => Dispatcher.UIThread.Post(() => Progress = p));
        }
        catch (Exception ex)
        {
            Show(L.F("No se pudo instalar la actualización: {0}", ex.GetBaseException().Message), true);
        }
        finally { IsBusy = false; }
    }

    private void Show(string text, bool error)
    {
        Result = text;
        IsError = error;
    }
}
