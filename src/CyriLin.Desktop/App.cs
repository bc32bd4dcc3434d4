using System;
using System.Linq;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Security;
using CyriLin.Data.Diagnostics;
using CyriLin.Data.Sqlite;
using CyriLin.Drivers.ZKTeco;
using CyriLin.Service.Push;
using CyriLin.Core.Entities;
using CyriLin.Desktop.Services;
using CyriLin.Desktop.ViewModels;
using CyriLin.Desktop.Views;
using Microsoft.Extensions.Configuration;
namespace CyriLin.Desktop;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Idioma antes de crear cualquier ventana: los textos se resuelven al construir.
            L.SetLanguage(MainWindowViewModel.LoadSavedLanguage());
            // Configuración: appsettings.json y variables de entorno (DRAVONIX_BIO_Database__Provider, ...).
            var config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables("DRAVONIX_BIO_")
                .Build();
            string provider = config["Database:Provider"] ?? "Sqlite";
            bool useSqlServer = provider.Equals("SqlServer", StringComparison.OrdinalIgnoreCase);
            // Server mode tries the "SqlServer" connection string, then "Dravonix"; an empty
            // string means neither is set.
            string cs = useSqlServer
                ? config.GetConnectionString("SqlServer") ?? config.GetConnectionString("Dravonix") ?? ""
                : config.GetConnectionString("Sqlite") ?? "";

            // Si la configuración guardada (Data/Diagnostics) indica SQL Server, prevalece.
            string localSqliteCs = config.GetConnectionString("Sqlite") ?? "";
            var dbSettings = DatabaseSettings.Load();
            // Saved settings win only when they yield a SQL Server connection string; a null
            // result keeps the provider and string from configuration.
            if (dbSettings is { IsSqlServer: true })
            {
                string? sqlCs = dbSettings.SqlServerConnectionString();
                if (sqlCs is not null) { useSqlServer = true; cs = sqlCs; }
            }

            // Fábrica compartida de contextos: SQLite (local) o SQL Server.
            var dbFactory = new SimpleDbContextFactory(useSqlServer, cs);
            // Cadena de SQLite local (la predeterminada si no se configura).
            localSqliteCs = string.IsNullOrWhiteSpace(localSqliteCs) ? SqliteDatabase.DefaultConnectionString : localSqliteCs;
            var drivers = new DriverRegistry(new IBiometricDriver[] { new ZkTecoDriver(), new PushDriver(dbFactory) });
            var sync = new AttendanceSyncService(drivers, dbFactory);
            // Las migraciones se aplican al arrancar salvo que se desactive en la configuración.
            bool applyMigrations = !string.Equals(config["Database:ApplyMigrationsOnStartup"], "false", StringComparison.OrdinalIgnoreCase);
            // Sin contraseña de SQL Server no hay nada que migrar: el aviso se muestra en el inicio de sesión.
            bool connectionConfigured = !useSqlServer || (!string.IsNullOrWhiteSpace(cs) && !cs.Contains("ESCRIBA_AQUI"));
            SkinService.Apply(SkinService.LoadSaved()); // la skin aplica también en la pantalla de inicio de sesión

            // Inicio de sesión: la ventana principal se abre solo tras identificarse.
            ShowLogin();

            // Called again on every logout, each time with a fresh view model and window.
            void ShowLogin()
            {
                // A null message means no warning; otherwise the login screen shows the missing
                // SQL Server password notice.
                var login = new LoginViewModel(dbFactory, applyMigrations, connectionConfigured ? null
                    : L.T("Falta configurar SQL Server: escriba la contraseña en appsettings.json (junto al .exe) y reinicie, o use \"Provider\": \"Sqlite\"."));
                var window = new LoginWindow { DataContext = login };

                login.LoggedIn += user =>
                {
                    // The actor is set before the main view model is built and cleared only after
                    // the logout audit entry is written.
                    CurrentActor.UserName = user.UserName;
                    CurrentActor.Role = user.Role;
                    MainWindowViewModel vm;
                    MainWindow main;
                    try
                    {
                        // Un fallo aquí (fábrica de páginas, diagnóstico de la base) no debe dejar la
                        // aplicación sin ventana principal ni, con el cierre automático, cerrarse sola.
                        vm = new MainWindowViewModel(dbFactory, drivers, sync, applyMigrations, connectionConfigured,
                            useSqlServer ? "SQL Server" : $"SQLite local ({dbFactory.Location})",
                            useSqlServer ? "SqlServer" : "Sqlite",
                            useSqlServer ? cs! : (string.IsNullOrWhiteSpace(cs) ? SqliteDatabase.DefaultConnectionString : cs),
                            user, localSqliteCs);
                        main = OpenMainWindow(vm, window, w => desktop.MainWindow = w);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Write("MainWindow", ex);
                        login.Message = L.F("No se pudo abrir la ventana principal: {0}", ex.GetBaseException().Message);
                        login.IsError = true;
                        // Returning leaves the login window open for another try; no logout
                        // handler is attached because the main window never opened.
                        return; // se queda la pantalla de inicio de sesión
                    }
                    vm.LogoutRequested += async () =>
                    {
                        await CyriLin.Data.Security.Audit.WriteAsync(dbFactory, "Logout", L.T("Cierre de sesión."));
                        CurrentActor.UserName = null;
                        CurrentActor.Role = null;
                        vm.Shutdown();
                        // The new login window is shown and made desktop.MainWindow before the old
                        // main window closes, so all windows are never closed at once and the
                        // application does not shut itself down during logout.
                        ShowLogin();
                        main.Close();
                    };
                };

                desktop.MainWindow = window;
                window.Show();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Abre la ventana principal (que se inicializa al mostrarse) y cierra la de inicio de sesión.
    /// </summary>
    public static MainWindow OpenMainWindow(MainWindowViewModel vm, Window login, Action<MainWindow> setMainWindow)
    {
        var window = new MainWindow { DataContext = vm };
        window.Opened += async (_, _) =>
        {
            // Opened runs an async void handler, so failures are caught here and shown in the
            // status bar instead of escaping unhandled.
            try { await vm.InitializeAsync(); }
            catch (Exception ex)
            {
                ErrorLog.Write("InitializeAsync", ex);
                vm.Status.Error(L.F("No se pudo cargar la página: {0}", ex.GetBaseException().Message));
            }
        };
        // The main window is registered and shown before the login window closes; the other order
        // would leave a moment with no open window.
        setMainWindow(window);
        window.Show();
        login.Close();
        return window;
    }
}
