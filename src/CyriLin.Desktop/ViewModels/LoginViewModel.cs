/*
 * Drives the sign-in screen in one of two modes chosen at startup: creating the first
 * administrator when no accounts exist, or signing in with user name and password. InitializeAsync
 * must run first; it can migrate the database, picks the mode and sets IsReady, which together
 * with IsFirstRun gates both commands. Each command opens its own short-lived database context and
 * clears the typed passwords after the attempt. On success it saves or deletes the remembered user
 * name before raising LoggedIn, and errors are shown through Message and IsError instead of
 * propagating.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Pantalla de entrada. Dos estados nada más: primer arranque (no hay usuarios → crear admin)
/// o normal (usuario + contraseña → dentro).
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// The remembered user name is kept as a small JSON file in the skin settings directory, and
    /// the path is rebuilt on every access.
    /// </summary>
    private static string RememberFile => Path.Combine(SkinService.SettingsDirectory, "login.json");
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly bool _applyMigrations;
    /// <summary>
    /// When set, InitializeAsync shows this text as an error and never opens the database, so
    /// IsReady stays false and both commands do nothing.
    /// </summary>
    private readonly string? _configError;

    /// <summary>
    /// IsLogin depends on both flags, and the partial change hooks below raise IsCreate, which the
    /// attribute does not cover.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLogin))] private bool _isFirstRun;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLogin))] private bool _isReady;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _password2 = "";
    [ObservableProperty] private bool _rememberUser = true;
    [ObservableProperty] private string _message = L.T("Preparando la base de datos…");
    [ObservableProperty] private bool _isError;

    /// <summary>
    /// Once ready, exactly one of IsLogin and IsCreate is true, and both are false before that or
    /// after a failed start.
    /// </summary>
    public bool IsLogin => IsReady && !IsFirstRun;
    public bool IsCreate => IsReady && IsFirstRun;

    /// <summary>El usuario abrió sesión (o creó la cuenta admin).</summary>
    public event Action<AppUser>? LoggedIn;

    public LoginViewModel(IDbContextFactory<CyriLinDbContext> db, bool applyMigrations, string? configError)
    {
        _db = db;
        _applyMigrations = applyMigrations;
        _configError = configError;
    }

    partial void OnIsFirstRunChanged(bool value) => OnPropertyChanged(nameof(IsCreate));

    partial void OnIsReadyChanged(bool value) => OnPropertyChanged(nameof(IsCreate));

    public async Task InitializeAsync()
    {
        if (_configError != null)
        {
            Message = _configError;
            IsError = true;
            return;
        }
        try
        {
            await using var ctx = await _db.CreateDbContextAsync();
            // Migrating before the account check lets the check run against a freshly created
            // database.
            if (_applyMigrations) await ctx.Database.MigrateAsync();
            var any = await AppAccounts.AnyAsync(ctx);
            IsFirstRun = !any;
            // First run pre-fills "admin", otherwise the remembered name, or empty when the file
            // is missing or unreadable.
            UserName = IsFirstRun ? "admin" : (LoadRemembered() ?? "");
            // For example, with no remembered file the name is "" and the box starts unticked,
            // while a remembered name keeps it ticked.
            RememberUser = IsFirstRun || UserName.Length > 0;
            Message = IsFirstRun
                ? L.T("Primer uso: cree el usuario administrador. Con él podrá crear los demás usuarios.")
                : L.T("Ingrese su usuario y contraseña.");
            IsError = false;
            // Set last so the commands become usable only after the mode and message are settled.
            IsReady = true;
        }
        catch (Exception ex)
        {
            Message = L.F("No se pudo abrir la base de datos: {0}", ex.GetBaseException().Message);
            IsError = true;
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // IsBusy stops a second press from starting a parallel attempt while one is still
        // awaiting.
        if (IsBusy || !IsLogin) return;
        IsBusy = true;
        try
        {
            await using var ctx = await _db.CreateDbContextAsync();
            var attempt = await AppAccounts.LoginAsync(ctx, UserName, Password);
            // Cleared right after the check, whether the attempt succeeded or failed.
            Password = "";
            if (attempt.User == null)
            {
                Message = attempt.Error!;
                IsError = true;
                return;
            }
            // Employee accounts pass authentication but are refused here, so nothing is remembered
            // and LoggedIn is not raised.
            if (attempt.User.Role == AppRole.Employee)
            {
                Message = L.T("Este usuario es de empleado: entre desde la app móvil de Dravonix.");
                IsError = true;
                return;
            }
            Remember(attempt.User.UserName);
            LoggedIn?.Invoke(attempt.User);
        }
        catch (Exception ex)
        {
            Message = ex.GetBaseException().Message;
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateAdminAsync()
    {
        if (IsBusy || !IsCreate) return;
        // Checked before any database work, and a mismatch leaves both fields as typed.
        if (Password != Password2)
        {
            Message = L.T("Las contraseñas no coinciden.");
            IsError = true;
            return;
        }
        IsBusy = true;
        try
        {
            await using var ctx = await _db.CreateDbContextAsync();
            // ¿Otro equipo ya creó la cuenta mientras tanto?
            if (await AppAccounts.AnyAsync(ctx))
            {
                // Flipping IsFirstRun switches the form to sign-in, and IsError keeps whatever
                // value it had.
                IsFirstRun = false;
                Message = L.T("Ya existe un usuario: inicie sesión.");
                return;
            }
            var error = await AppAccounts.CreateAsync(ctx, UserName, FullName, Password, AppRole.Admin);
            if (error != null)
            {
                Message = error;
                IsError = true;
                return;
            }
            // The new account is signed in at once with the same credentials on the same context,
            // so the admin enters without a second step.
            var attempt = await AppAccounts.LoginAsync(ctx, UserName, Password);
            Password = Password2 = "";
            if (attempt.User == null)
            {
                Message = attempt.Error!;
                IsError = true;
                return;
            }
            if (attempt.User.Role == AppRole.Employee)
            {
                Message = L.T("Este usuario es de empleado: entre desde la app móvil de Dravonix.");
                IsError = true;
                return;
            }
            Remember(attempt.User.UserName);
            LoggedIn?.Invoke(attempt.User);
        }
        catch (Exception ex)
        {
            Message = ex.GetBaseException().Message;
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Última cuenta que tildó «Recordar usuario»: el campo arranca lleno.</summary>
    private static string? LoadRemembered()
    {
        // Any read or JSON failure yields null, which callers treat as nothing remembered.
        try
        {
            return File.Exists(RememberFile)
                ? JsonSerializer.Deserialize<Remembered>(File.ReadAllText(RememberFile))?.UserName
                : null;
        }
        catch
        {
            return null;
        }
    }

    private void Remember(string userName)
    {
        try
        {
            // Creating the directory first lets the write work on a first launch, and unticking
            // deletes any earlier file so the next start shows an empty field.
            Directory.CreateDirectory(Path.GetDirectoryName(RememberFile)!);
            if (RememberUser)
                File.WriteAllText(RememberFile, JsonSerializer.Serialize(new Remembered(userName)));
            else if (File.Exists(RememberFile))
                File.Delete(RememberFile);
        }
        catch { /* el recuerdo es cosmético */ }
    }

    /// <summary>
    /// Shape of login.json: a single UserName property.
    /// </summary>
    private sealed record Remembered(string UserName);
}
