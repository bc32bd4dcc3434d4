/*
 * Backs a database settings screen: it picks SQLite or SQL Server, tests a SQL Server connection,
 * saves the choice with the password protected through Secrets, and copies the local SQLite data
 * into SQL Server. The constructor seeds the bound fields from saved settings or defaults.
 * TestAsync and MigrateAsync both start from BuildConnectionString and report through Show. Long
 * work runs inside WithProgressAsync, which passes the overlay supplied by the view, or null when
 * the view supplies none, so every overlay call is null-guarded. IsBusy is set before the long
 * work and cleared in finally.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Diagnostics;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Abre el asistente: elige SQLite o SQL Server, prueba la conexión y, al guardar,
/// escribe los ajustes (la contraseña cifrada con DPAPI). El cambio de
/// base de datos se aplica al reiniciar la app — la conexión activa vive mientras
/// corre el programa.
/// </summary>
public partial class DatabaseSettingsViewModel : ObservableObject
{
    /// <summary>Fábrica de las dos bases (local y destino) a partir de datos sueltos.</summary>
    private static IDbContextFactory<CyriLinDbContext> Factory(string cs, bool sqlServer)
        => new SimpleDbContextFactory(sqlServer, cs);

    /// <summary>
    /// Local SQLite connection string. It is always the migration source and the audit store,
    /// whichever provider is selected.
    /// </summary>
    private readonly string _localSqlite;

    public DatabaseSettingsViewModel(string currentProvider, string currentLabel, string localSqliteConnection)
    {
        _localSqlite = localSqliteConnection;
        _currentLabel = currentLabel;
        L.Changed += () => OnPropertyChanged(nameof(CurrentText));

        // Saved settings take precedence. currentProvider decides IsSqlServer only when Load
        // returns null.
        var s = DatabaseSettings.Load();
        if (s != null)
        {
            IsSqlServer  = s.IsSqlServer;
            Server       = s.Server;
            Database     = s.Database;
            User         = s.User;
            Trust        = s.TrustServerCertificate;
            // The password itself is never loaded into Password, only whether a protected one
            // exists. That flag drives PasswordHint, and the protected value is what
            // BuildConnectionString and SaveAsync fall back to.
            HasSavedPassword = !string.IsNullOrEmpty(s.ProtectedPassword);
        }
        else
        {
            IsSqlServer = currentProvider == "SqlServer";
            Server      = "sql8005.site4now.net";
            Database    = "DATABASE_NAME";
            User        = "DATABASE_USER";
        }
    }

    public ObservableCollection<string> Log { get; } = new();

    /// <summary>Línea del encabezado: cuál base está en uso ahora mismo.</summary>
    public string CurrentText => L.F("En uso ahora: {0}", _currentLabel);
    private readonly string _currentLabel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSqlite))]
    private bool _isSqlServer;
    /// <summary>
    /// IsSqlite has no field of its own. Setting it writes the inverse into IsSqlServer, and
    /// NotifyPropertyChangedFor raises its change notice whenever IsSqlServer changes.
    /// </summary>
    public bool IsSqlite { get => !IsSqlServer; set => IsSqlServer = !value; }

    [ObservableProperty] private string _server = "";
    [ObservableProperty] private string _database = "";
    [ObservableProperty] private string _user = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _trust = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordHint))]
    private bool _hasSavedPassword;

    public string PasswordHint => HasSavedPassword
        ? L.T("Hay una contraseña guardada (cifrada). Déjela vacía para conservarla.")
        : L.T("Escriba la contraseña de la base. Se guarda cifrada con Windows (DPAPI), nunca en texto.");

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _result = "";
    [ObservableProperty] private bool _isError;

    /// <summary>Pregunta inyectada desde la vista (título, texto, botón). Devuelve si confirmó.</summary>
    public Func<string, string, string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>
    /// Ejecuta una acción larga (migrar, probar la conexión) con la tarjeta de
    /// avance encima. El ViewModel no conoce la vista: la vista entrega el
    /// recipiente y los pasos van llegando por el cable.
    /// </summary>
    public Func<string, Func<ProgressOverlayViewModel, Task>, Task>? RunWithProgress { get; set; }

    /// <summary>
    /// With no RunWithProgress, work runs directly with a null overlay. Otherwise the view's
    /// wrapper invokes it with its overlay.
    /// </summary>
    private Task WithProgressAsync(string title, Func<ProgressOverlayViewModel?, Task> work)
        => RunWithProgress == null ? work(null) : RunWithProgress(title, o => work(o));

    /// <summary>
    /// Always builds the SQL Server form, whatever provider is selected. An empty Password falls
    /// back to unprotecting the saved value. It returns null if server, database or user is blank,
    /// or if that fallback gives null, and callers treat null as incomplete input.
    /// </summary>
    private string? BuildConnectionString()
    {
        // Si no escribió contraseña, conserva la guardada (cifrada) para no
        // obligarlo a escribirla cada vez que mueve un solo campo.
        var pass = Password.Length > 0
            ? Password
            : Secrets.Unprotect(DatabaseSettings.Load()?.ProtectedPassword, false);
        if (string.IsNullOrWhiteSpace(Server) || string.IsNullOrWhiteSpace(Database) ||
            string.IsNullOrWhiteSpace(User) || pass == null)
            return null;
        return ConnectionStrings.BuildSqlServer(Server, Database, User, pass, Trust);
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        var cs = BuildConnectionString();
        if (cs == null)
        {
            Show(L.T("Complete servidor, base, usuario y contraseña."), true);
            return;
        }
        IsBusy = true;
        try
        {
            await WithProgressAsync(L.T("Probar conexión"), async o =>
            {
                Show(L.T("Probando la conexión…"), false);
                o?.Step(L.T("Probando la conexión…"));
                // The test runs through Task.Run. Its result supplies Ok, Message, ServerVersion,
                // ErrorNumber and ProbableCause for the message below.
                var r = await Task.Run(() => SqlServerDiagnostics.TestAsync(cs));
                // The " (error SQL n)" part appears only when ErrorNumber is an int. For example,
                // 123 yields "Falló (error SQL 123): …"; otherwise it is "Falló: …".
                Show(r.Ok
                    ? L.F("{0} Versión del servidor: {1}.", r.Message, r.ServerVersion)
                    : L.F("Falló{0}: {1}\nCausa probable: {2}",
                        r.ErrorNumber is int n ? L.F(" (error SQL {0})", n) : "", r.Message, r.ProbableCause), !r.Ok);
                if (o != null)
                {
                    // The overlay entry reuses Result, the text Show has just set.
                    if (r.Ok) o.Ok(Result); else o.Fail(Result);
                    await o.FinishAsync(r.Ok ? L.T("Conexión correcta.") : L.T("Terminó con errores."));
                }
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // Current settings are read first so that an empty Password keeps the existing
            // protected value instead of dropping it.
            var current = DatabaseSettings.Load();
            var s = new DatabaseSettings
            {
                Provider = IsSqlServer ? "SqlServer" : "Sqlite",
                Server = Server.Trim(),
                Database = Database.Trim(),
                User = User.Trim(),
                TrustServerCertificate = Trust,
                ProtectedPassword = Password.Length > 0
                    ? Secrets.ProtectForUser(Password)
                    : (current?.ProtectedPassword),
            };
            // SQLite can be saved without a password. SQL Server needs one, either typed now or
            // already saved.
            if (s.IsSqlServer && string.IsNullOrEmpty(s.ProtectedPassword))
            {
                Show(L.T("Para usar SQL Server escriba la contraseña."), true);
                return;
            }
            s.Save();
            // Clearing Password keeps the plain text out of the bound field. HasSavedPassword then
            // switches the hint to the "kept" wording.
            Password = "";
            HasSavedPassword = !string.IsNullOrEmpty(s.ProtectedPassword);
            Show(L.F("Ajustes guardados ({0}). El cambio de base se aplica al reiniciar la app.",
                s.IsSqlServer ? "SQL Server" : "SQLite"), false);
            // The audit entry always goes to the local SQLite database, because the newly chosen
            // database takes effect only after a restart.
            await Audit.WriteAsync(Factory(_localSqlite, false), "DbSettings",
                L.F("Ajustes guardados ({0}). El cambio de base se aplica al reiniciar la app.",
                    s.IsSqlServer ? "SQL Server" : "SQLite"));
        }
        catch (Exception ex)
        {
            // GetBaseException shows the innermost message, so wrapped failures from Save or the
            // audit write show their root cause.
            Show(ex.GetBaseException().Message, true);
        }
    }

    [RelayCommand]
    private async Task MigrateAsync()
    {
        var cs = BuildConnectionString();
        if (cs == null)
        {
            Show(L.T("Complete servidor, base, usuario y contraseña."), true);
            return;
        }
        // Without a ConfirmAsync handler the migration runs without asking. A declined prompt
        // returns before IsBusy or Log change.
        if (ConfirmAsync != null && !await ConfirmAsync(L.T("Migrar datos a SQL Server"),
            L.T("Se aplicarán las migraciones en SQL Server y se copiarán todas las tablas de la base local (la SQLite no se borra). El destino debe estar vacío. ¿Continuar?"),
            L.T("Migrar")))
            return;

        IsBusy = true;
        Log.Clear();
        try
        {
            await WithProgressAsync(L.T("Migrar datos a SQL Server"), async o =>
            {
                try
                {
                    // Progress<string> captures the current synchronization context here. The
                    // migrator's reports from inside Task.Run are therefore posted back to that
                    // context, where Log and the overlay are updated.
                    var progress = new Progress<string>(m =>
                    {
                        Log.Add(m);
                        o?.Step(m);
                    });
                    // The source is the local SQLite factory and the target is a SQL Server
                    // factory built from cs. Each returned row carries Table, Source and Target
                    // counts, plus Ok.
                    var rows = await Task.Run(() => DataMigrator.MigrateAsync(Factory(_localSqlite, false), Factory(cs, true), progress));
                    foreach (var r in rows)
                    {
                        if (r.Ok)
                            o?.Ok(L.F("{0}: {1:N0} filas", r.Table, r.Target));
                        else
                            o?.Fail(L.F("{0}: {1:N0} de {2:N0} filas", r.Table, r.Target, r.Source));
                    }
                    // A table is bad when Ok is false. For example, Ventas with Source 8 and
                    // Target 7 gives "Migración con diferencias en 1 tabla(s): Ventas 8/7" with
                    // IsError true.
                    var bad = rows.Where(r => !r.Ok).ToList();
                    Show(bad.Count == 0
                        ? L.F("Migración completa: {0} tablas, {1:N0} filas, conteos verificados.", rows.Count, rows.Sum(r => r.Target))
                        : L.F("Migración con diferencias en {0} tabla(s): {1}", bad.Count,
                            string.Join(", ", bad.Select(b => $"{b.Table} {b.Source}/{b.Target}"))), bad.Count > 0);
                    if (o != null)
                        await o.FinishAsync(Result);
                }
                catch (Exception ex)
                {
                    // Migration errors are caught inside the progress callback so the overlay can
                    // show the failure. The outer finally still clears IsBusy.
                    Show(ex.GetBaseException().Message, true);
                    o?.Fail(Result);
                }
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The single place that sets Result and IsError together, so a message never shows with a
    /// stale error flag.
    /// </summary>
    private void Show(string text, bool error)
    {
        Result = text;
        IsError = error;
    }
}
