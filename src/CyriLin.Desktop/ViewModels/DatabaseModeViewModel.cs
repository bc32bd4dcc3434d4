/*
 * Backs the settings screen that switches the app between a local SQLite database and SQL Server
 * and exposes the API to the mobile app, either as a Windows service on this PC or published to a
 * host. Choosing one of the three mode cards sets Mode, clears Commands and rebuilds the QR text
 * and image from the selected IPv4 address or the public API URL. Every action command goes
 * through RunAsync, which drops the call while another one is busy, resets Progress and logs any
 * exception with both passwords redacted. With Simulate on, each action writes a preview into
 * Commands and returns before any confirmation. Otherwise it asks through ConfirmAsync and then
 * writes the settings files or acts through the deployment runner.
 */
using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Diagnostics;
using CyriLin.Data.Deployment;
using CyriLin.Desktop.Services;
using CyriLin.Contracts;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Configuración → Base de datos y acceso móvil: cambiar entre SQLite y SQL Server, y publicar la
/// API para la app móvil (como servicio en la PC o en un hosting). Diagnostica, guarda, copia y
/// publica; empaquetar/instalar va tras confirmación y siempre se puede simular.
/// </summary>
public partial class DatabaseModeViewModel : ObservableObject
{
    /// <summary>
    /// SQLite connection string for this PC; SqlitePath, the row-count preview and the copy to SQL
    /// Server all read from it.
    /// </summary>
    private readonly string _localSqlite;
    /// <summary>
    /// All process launches, elevated scripts, service and firewall queries and health probes go
    /// through this runner.
    /// </summary>
    private readonly IDeploymentRunner _runner;

    /// <summary>
    /// Newest entries come first, because Info, Ok and Fail all insert at index 0.
    /// </summary>
    public ObservableCollection<DeployLogLine> Log { get; } = new();

    /// <summary>Si las acciones son de prueba (no cambian nada) o reales.</summary>
    [ObservableProperty] private bool _simulate = true;
    /// <summary>
    /// Only RunAsync sets this; a second command started while it is true returns at once without
    /// doing anything.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Fraction from 0 to 1. Each action sets its own checkpoints, such as 0.5 and 0.8 during the
    /// service install.
    /// </summary>
    [ObservableProperty] private double _progress;
    /// <summary>
    /// Holds either the preview script or the command line being run; SelectMode clears it so a
    /// preview from another mode does not linger.
    /// </summary>
    [ObservableProperty] private string _commands = "";

    /// <summary>Texto del QR y su imagen ya dibujada.</summary>
    [ObservableProperty] private string _qrText = "";
    /// <summary>
    /// Rebuilt in UpdateQr together with QrText, and set to null whenever QrText is empty.
    /// </summary>
    [ObservableProperty] private Bitmap? _qrImage;
    /// <summary>
    /// Changing the address re-runs UpdateQr through the OnSelectedAddressChanged hook, so the LAN
    /// QR follows the chosen network interface.
    /// </summary>
    [ObservableProperty] private string? _selectedAddress;
    /// <summary>
    /// Fixed to the deployment default; the LAN QR URL, the firewall rule name, the port-busy check
    /// and the server package installer all use it.
    /// </summary>
    public int Port { get; } = DeploymentScripts.DefaultPort;

    /// <summary>Estado del servicio y del firewall.</summary>
    [ObservableProperty] private string _serviceStateText = "";
    /// <summary>
    /// Filled by RefreshLanStatusAsync, together with ServiceStateText.
    /// </summary>
    [ObservableProperty] private string _firewallText = "";

    /// <summary>Destino SQL Server.</summary>
    [ObservableProperty] private string _server = "";
    [ObservableProperty] private string _database = "";
    [ObservableProperty] private string _user = "";
    /// <summary>
    /// A freshly typed password; when it is empty, ConnectionString falls back to the protected
    /// password saved in the settings file.
    /// </summary>
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _trust = true;
    /// <summary>
    /// Only a flag for the view; the saved password itself is never loaded into Password.
    /// </summary>
    [ObservableProperty] private bool _hasSavedPassword;
    [ObservableProperty] private bool _copyData = true;

    /// <summary>Publicación: Web Deploy (msdeploy en el hosting) o paquete que sube el cliente.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsPackage))] private bool _isWebDeploy = true;
    /// <summary>
    /// Inverse view of IsWebDeploy. Setting it writes IsWebDeploy, and the NotifyPropertyChangedFor
    /// attribute raises IsPackage whenever IsWebDeploy changes, so two bound options stay
    /// consistent.
    /// </summary>
    public bool IsPackage { get => !IsWebDeploy; set => IsWebDeploy = !value; }
    [ObservableProperty] private string _publishUrl = "";   // https://miempresa.site4now.net:8172/MsDeploy.axd
    [ObservableProperty] private string _siteName = "";
    [ObservableProperty] private string _deployUser = "";
    /// <summary>
    /// Never written to disk; PublishAsync clears it in its finally block whether publishing
    /// succeeds or not.
    /// </summary>
    [ObservableProperty] private string _deployPassword = "";
    /// <summary>
    /// Changing it re-runs UpdateQr; in cloud mode it becomes the QR URL, and PublishAsync uses it
    /// for the health probe.
    /// </summary>
    [ObservableProperty] private string _publicApiUrl = "";

    /// <summary>
    /// The fields are assigned before any settings are loaded and before SelectMode runs, because
    /// UpdateQr reads _companyName and the commands read both file paths.
    /// </summary>
    public DatabaseModeViewModel(
        string currentProvider,
        string currentLabel,
        string localSqliteConnection,
        IDeploymentRunner runner,
        Func<string?>? companyName = null,
        string? settingsFile = null,
        string? deployFile = null)
    {
        _localSqlite = localSqliteConnection;
        _runner = runner;
        // Without a callback the QR is built with a null company name.
        _companyName = companyName ?? (() => null);
        _settingsFile = settingsFile ?? DatabaseSettings.DefaultFile;
        _deployFile = deployFile ?? DeploySettings.DefaultFile;
        _currentLabel = currentLabel;
        // Raises CurrentText again when the language changes, so the "in use" label is translated
        // again.
        L.Changed += () => OnPropertyChanged(nameof(CurrentText));

        // Each card's number matches the Mode value that IsLocal, IsLan and IsCloud test: 0, 1 and
        // 2.
        Modes = new[]
        {
            new DatabaseModeCard(0, "Solo esta PC", "Base SQLite en esta computadora. Como hoy: sin servidor ni red.", "database"),
            new DatabaseModeCard(1, "Red local", "Esta PC atiende a la app móvil en la oficina: la API como servicio de Windows con la misma base.", "wifi"),
            new DatabaseModeCard(2, "Nube (SQL Server)", "Base en un servidor SQL y la API publicada en internet (hosting o servidor propio).", "globe"),
        };

        // When no saved SQL Server settings are returned, the connection fields keep their empty
        // defaults and Trust stays true.
        var saved = DatabaseSettings.Load(_settingsFile);
        if (saved is not null)
        {
            Server = saved.Server;
            Database = saved.Database;
            User = saved.User;
            Trust = saved.TrustServerCertificate;
            HasSavedPassword = !string.IsNullOrEmpty(saved.ProtectedPassword);
        }

        // Used without a null check, unlike DatabaseSettings.Load above.
        var savedDeploy = DeploySettings.Load(_deployFile);
        PublishUrl = savedDeploy.PublishUrl;
        SiteName = savedDeploy.SiteName;
        DeployUser = savedDeploy.User;
        PublicApiUrl = savedDeploy.PublicApiUrl;

        // Only the provider "SqlServer", in any letter case, opens on the cloud card; any other
        // value opens on the local card, so the constructor never starts on the LAN card.
        SelectMode(currentProvider.Equals("SqlServer", StringComparison.OrdinalIgnoreCase) ? Modes[2] : Modes[0]);

        // Direcciones de red de esta PC para el QR de la app movil.
        var addresses = new ObservableCollection<string>();
        // Collected before SelectedAddress is set; assigning SelectedAddress then triggers
        // UpdateQr a second time, now with an address available.
        foreach (var ip in LocalAddresses.IPv4()) addresses.Add(ip);
        Addresses = addresses;
        // When the PC has no IPv4 address this is null, and the LAN QR stays empty.
        SelectedAddress = Addresses.FirstOrDefault();
    }

    public string CurrentText => L.F("En uso ahora: {0}", _currentLabel);
    private readonly string _currentLabel;
    public IReadOnlyList<DatabaseModeCard> Modes { get; }

    /// <summary>Pregunta de sí/no (la responde la ventana). Devuelve true si acepta.</summary>
    public Func<string, string, string, Task<bool>>? ConfirmAsync { get; set; }

    [RelayCommand]
    private void SelectMode(DatabaseModeCard card)
    {
        // Compares by reference, so only the exact card instance passed in is marked selected.
        foreach (var item in Modes) item.IsSelected = ReferenceEquals(item, card);
        Mode = card.Mode;
        Commands = "";
        UpdateQr();
        // Started without being awaited, so the selection returns at once while service and
        // firewall status load.
        if (IsLan) _ = RefreshLanStatusAsync();
    }

    public bool IsLocal => Mode == 0;
    public bool IsLan => Mode == 1;
    public bool IsCloud => Mode == 2;
    public bool HasQr => QrText.Length > 0;

    /// <summary>Nombre de la empresa (viene en el QR por si la app movil hay que crearla desde aqui).</summary>
    private readonly Func<string?> _companyName;
    private readonly string _settingsFile;
    private readonly string _deployFile;

    private void UpdateQr()
    {
        string? url = null;
        // LAN mode uses the selected IP and Port, and cloud mode needs an absolute http or https
        // PublicApiUrl. Local mode, or a missing address, leaves url null and clears the QR.
        if (IsLan && SelectedAddress is { } ip) url = LocalAddresses.ApiUrl(ip, Port);
        else if (IsCloud && ServerUrlOk(PublicApiUrl)) url = PublicApiUrl.Trim();

        QrText = url is null ? "" : ServerQr.Build(url, _companyName());
        QrImage = QrText.Length == 0 ? null : QrCodes.TryRender(QrText);
        // HasQr and ApiUrlText are computed properties, so their change notifications must be
        // raised by hand after QrText changes.
        OnPropertyChanged(nameof(HasQr));
        OnPropertyChanged(nameof(ApiUrlText));
    }

    /// <summary>
    /// Shows the URL read back from the QR payload, which is the URL the phone will actually
    /// receive.
    /// </summary>
    public string ApiUrlText => QrText.Length == 0
        ? L.T("Sin dirección todavía")
        : (ServerQr.Parse(QrText)?.Url ?? "");

    private static bool ServerUrlOk(string? u)
        => Uri.TryCreate((u ?? "").Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";

    /// <summary>
    /// A change of mode also raises IsLocal, IsLan and IsCloud so the panels bound to them switch.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsLocal), nameof(IsLan), nameof(IsCloud))]
    private int _mode;

    partial void OnSelectedAddressChanged(string? value) => UpdateQr();
    partial void OnPublicApiUrlChanged(string value) => UpdateQr();

    /// <summary>
    /// The two flags on a log line separate failures (Fail) from successes (Ok); Info sets neither.
    /// </summary>
    private void Info(string text) => Log.Insert(0, new($"{DateTime.Now:HH:mm:ss} {text}", false, false));
    private void Ok(string text) => Log.Insert(0, new($"{DateTime.Now:HH:mm:ss} {text}", false, true));
    private void Fail(string text) => Log.Insert(0, new($"{DateTime.Now:HH:mm:ss} {text}", true, false));

    /// <summary>
    /// Busy guard, progress reset and error logging shared by every command. GetBaseException
    /// reports the innermost cause, and Redact strips both passwords from the message before it
    /// reaches the log.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        if (IsBusy) return;
        IsBusy = true;
        Progress = 0;
        try { await work(); }
        catch (Exception ex) { Fail(DeploymentScripts.Redact(ex.GetBaseException().Message, Password, DeployPassword)); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// With no window attached, ConfirmAsync is null and every question counts as accepted.
    /// </summary>
    private Task<bool> AskAsync(string title, string message, string ok)
        => ConfirmAsync?.Invoke(title, message, ok) ?? Task.FromResult(true); // sin ventana (pruebas): acepta

    // ------------------------------------------------------------------ Solo esta PC

    [RelayCommand]
    private Task UseLocalOnlyAsync() => RunAsync(async () =>
    {
        // Read before the simulation check so the real save keeps the stored server, user and
        // protected password and changes only Provider.
        var current = DatabaseSettings.Load(_settingsFile);
        if (Simulate)
        {
            Commands = L.F("Guardaría en {0}:\n  Provider = Sqlite (los datos del servidor SQL quedan guardados para después)\nLa app usaría la base SQLite de esta PC al reiniciarse.", _settingsFile);
            Info(L.T("Simulación: no se cambió nada."));
            return;
        }
        // Only the provider is switched; data that exists only in SQL Server is not copied back to
        // SQLite.
        if (!await AskAsync(L.T("Solo esta PC"), L.T("La app usará la base SQLite de esta PC al reiniciarse. Los datos que estén solo en SQL Server no se copian de vuelta. ¿Continuar?"), L.T("Usar esta PC"))) return;
        ((current ?? new DatabaseSettings()) with { Provider = "Sqlite" }).Save(_settingsFile);
        // The setting takes effect only after the app restarts, as the message tells the user.
        Ok(L.T("Listo: la app usará SQLite en esta PC. Reinicie la app."));
    });

    // ------------------------------------------------------------------ Red local (API como servicio)

    /// <summary>Direcciones IPv4 de esta computadora (para el QR de la app movil).</summary>
    public ObservableCollection<string> Addresses { get; }

    /// <summary>Base de datos actual (la SQLite de esta PC) como ruta absoluta.</summary>
    public string SqlitePath
    {
        get
        {
            // For example, a Data Source of "%LOCALAPPDATA%\x.db" has the variable expanded and is
            // then made absolute; a relative path is resolved against the current directory.
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(_localSqlite);
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(builder.DataSource));
        }
    }

    /// <summary>Carpeta donde se deja la API lista para instalar como servicio (según el instalador).</summary>
    public static string LanStagingFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyriLin", "api-servicio-origen");

    [RelayCommand]
    private async Task RefreshLanStatusAsync()
    {
        // Both queries run on the thread pool so the view stays responsive; the rule is looked up
        // by the name derived from Port.
        var (state, rule) = await Task.Run(() => (
            _runner.ServiceState("CyriLinApi"),
            _runner.FirewallRuleExists(DeploymentScripts.FirewallRuleName(Port))));
        ServiceStateText = L.F("Servicio: {0}", state);
        FirewallText = rule
            ? L.F("Firewall: puerto {0} abierto (red privada)", Port)
            : L.F("Firewall: sin regla para el puerto {0}", Port);
    }

    /// <summary>
    /// Prepara la API (incluida en la app) y la instala como servicio: pide permiso de administrador
    /// UNA sola vez (un script con todos los pasos). Da el QR para la app movil.
    /// </summary>
    [RelayCommand]
    private Task InstallServiceAsync() => RunAsync(async () =>
    {
        // The service is set up to run from the staging folder against this PC's SQLite file and
        // the shared Port.
        var opts = new LocalApiServiceOptions(LanStagingFolder, SqlitePath, Port);
        var script = DeploymentScripts.InstallLocalService(opts);
        // This text only describes in the preview where the API comes from; the actual files are
        // produced later by ApiPackage.PrepareAsync.
        var source = ApiPackage.BundledFolder() is { } bundled
            ? L.F("Copiar la API incluida con la app: {0} → {1}", bundled, LanStagingFolder)
            : ApiPackage.SourceProject() is { } project
                ? ApiPackage.PublishCommand(project, LanStagingFolder)
                : L.T("(esta instalación no incluye la API)");
        if (Simulate)
        {
            Commands = L.T("1) Preparar la API (sin administrador):") + $"\n{source}\n\n" +
                       L.T("2) Instalar el servicio (pide administrador):") + $"\n{script}";
            Info(L.T("Simulación: no se instaló nada."));
            return;
        }
        // Checked before asking for confirmation, so the user is not prompted for elevation when
        // the port is already held by another program.
        if (await PortBusyByOtherAsync())
        { Fail(L.F("El puerto {0} ya lo usa otro programa (por ejemplo la ventana \"Iniciar API red local\"). Ciérrelo y vuelva a intentar.", Port)); return; }
        if (!await AskAsync(L.T("Instalar la API como servicio"),
            L.F("Se instalará el servicio \"{0}\" con arranque automático, usando la base SQLite de esta PC. " +
                "Windows pedirá permiso de administrador. ¿Continuar?", "CyriLin - API (app movil)"),
            L.T("Instalar"))) return;

        Info(L.T("Preparando la API…"));
        // Preparation runs without elevation; each progress message becomes an Info log line.
        await ApiPackage.PrepareAsync(LanStagingFolder, new Progress<string>(Info));
        Progress = 0.5;
        Commands = script;
        // Every install step sits in one script, so Windows asks for administrator permission
        // once. A non-null result is the error text to show.
        var error = await _runner.RunElevatedAsync(script);
        if (error is not null) { Fail(error); return; }

        Progress = 0.8;
        await RefreshLanStatusAsync();
        var url = LocalAddresses.ApiUrl("localhost", Port);
        // Polls at most 10 times, pausing 1.5 s after each failed probe (about 15 s in all). The
        // check below then makes one last probe to decide success.
        for (var i = 0; i < 10 && !await _runner.HealthAsync(url); i++) // el servicio tarda unos segundos en arrancar
            await Task.Delay(1500);
        if (await _runner.HealthAsync(url))
            Ok(L.F("La API responde en el puerto {0}. Use el QR en la app móvil.", Port));
        else
            Fail(L.T("El servicio se instaló pero la API no responde todavía. Revise el registro en %ProgramData%\\CyriLin\\logs."));
        Progress = 1;
    });

    /// <summary>True si el puerto está tomado por algo que NO es el servicio (p. ej. la version manual).</summary>
    private async Task<bool> PortBusyByOtherAsync()
    {
        try
        {
            // Any failure while running or parsing netstat falls into the catch, and the port is
            // then treated as free.
            var (_, output) = await _runner.RunAsync("netstat", "-ano -p tcp", CancellationToken.None);
            var busy = output.Split('\n').Any(l => l.Contains($":{Port} ", StringComparison.Ordinal) &&
                                                 l.Contains("LISTEN", StringComparison.OrdinalIgnoreCase));
            // A listening port counts as taken by another program only when the service is not
            // reported running, checked by comparing against the localized state text.
            return busy && !_runner.ServiceState("CyriLinApi")
                .Equals(L.T("En marcha"), StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// All three service and firewall commands share ElevatedAsync: preview, confirmation, elevated
    /// run, then a status refresh.
    /// </summary>
    [RelayCommand]
    private Task RemoveServiceAsync() => ElevatedAsync(DeploymentScripts.RemoveLocalService(), L.T("Quitar servicio"),
        L.T("Se detendrá y borrará el servicio de la API (la base de datos no se toca). ¿Continuar?"),
        L.T("Servicio quitado."));

    [RelayCommand]
    private Task AddFirewallRuleAsync() => ElevatedAsync(DeploymentScripts.AddFirewallRule(Port), L.T("Abrir puerto"),
        L.F("Se abrirá el puerto {0} (TCP) solo para redes privadas. Windows pedirá permiso de administrador. ¿Continuar?", Port),
        L.T("Regla del firewall creada."));

    [RelayCommand]
    private Task RemoveFirewallRuleAsync() => ElevatedAsync(DeploymentScripts.RemoveFirewallRule(Port), L.T("Quitar regla"),
        L.F("Se quitará la regla del firewall del puerto {0}. ¿Continuar?", Port),
        L.T("Regla del firewall quitada."));

    /// <summary>
    /// Commands is set before the simulation check, so the preview shows the exact script. The
    /// confirm button reuses the title, and status is refreshed after both success and failure.
    /// </summary>
    private Task ElevatedAsync(string script, string title, string question, string done) => RunAsync(async () =>
    {
        Commands = script;
        if (Simulate) { Info(L.T("Simulación: no se cambió nada.")); return; }
        if (!await AskAsync(title, question, title)) return;
        var error = await _runner.RunElevatedAsync(script);
        if (error is not null) Fail(error);
        else Ok(done);
        await RefreshLanStatusAsync();
    });

    // ------------------------------------------------------------------ Base SQL Server

    private string? ConnectionString()
    {
        // A typed password takes precedence; otherwise the saved protected password is
        // unprotected. A null result makes the whole connection string null.
        var pwd = Password.Length > 0 ? Password : Secrets.Unprotect(DatabaseSettings.Load(_settingsFile)?.ProtectedPassword);
        if (string.IsNullOrWhiteSpace(Server) || string.IsNullOrWhiteSpace(Database) ||
            string.IsNullOrWhiteSpace(User) || pwd is null) return null;
        return ConnectionStrings.BuildSqlServer(Server.Trim(), Database.Trim(), User.Trim(), pwd, Trust);
    }

    /// <summary>
    /// Returns false with an empty cs, and logs what to fill in, when server, database, user or
    /// password is missing.
    /// </summary>
    private bool NeedConnection(out string cs)
    {
        cs = ConnectionString() ?? "";
        if (cs.Length > 0) return true;
        Fail(L.T("Complete servidor, base, usuario y contraseña."));
        return false;
    }

    [RelayCommand]
    private Task TestSqlAsync() => RunAsync(async () =>
    {
        if (!NeedConnection(out var cs)) return;
        Info(L.T("Probando la conexión…"));
        // Runs on the thread pool. The result carries either the server version or a message with
        // a probable cause.
        var result = await Task.Run(() => SqlServerDiagnostics.TestAsync(cs));
        if (result.Ok) Ok(L.F("{0} Versión del servidor: {1}.", result.Message, result.ServerVersion));
        else Fail(L.F("Falló: {0} Causa probable: {1}", result.Message, result.ProbableCause));
    });

    [RelayCommand]
    private Task CreateSchemaAsync() => RunAsync(async () =>
    {
        if (!NeedConnection(out var cs)) return;
        // Uses a 120 s command timeout so long migrations do not hit the default limit.
        await using var ctx = SqlServerContext(cs);
        // Pending migrations are queried even in simulation, so a preview still needs a reachable
        // server.
        var pending = (await ctx.Database.GetPendingMigrationsAsync()).ToList();
        if (Simulate)
        {
            Commands = pending.Count == 0
                ? L.T("La base ya tiene todas las tablas al día: no haría nada.")
                : L.F("Aplicaría {0} migración(es) en {1}:", pending.Count, Database) + "\n  " + string.Join("\n  ", pending);
            Info(L.T("Simulación: no se cambió nada."));
            return;
        }
        // With nothing pending the method returns before MigrateAsync and before setting Progress.
        if (pending.Count == 0) { Ok(L.T("Las tablas ya están al día.")); return; }
        Info(L.F("Aplicando {0} migración(es)…", pending.Count));
        await ctx.Database.MigrateAsync();
        Progress = 1;
        Ok(L.F("Tablas creadas o actualizadas ({0} migración(es)).", pending.Count));
    });

    [RelayCommand]
    private Task CopyDataToSqlAsync() => RunAsync(async () =>
    {
        if (!NeedConnection(out var cs)) return;
        // The source side is always this PC's SQLite connection; the target factory is created
        // below from cs.
        IDbContextFactory<CyriLinDbContext> local = new SimpleDbContextFactory(false, _localSqlite);

        if (Simulate)
        {
            await using var db = await local.CreateDbContextAsync();
            var lines = new List<string>();
            // The preview lists tables in dependency order with their current row counts in this
            // PC's SQLite, formatted with thousands separators.
            foreach (var type in DataMigrator.OrderByDependencies(db.Model))
                lines.Add($"  {type.GetTableName()}: {await CountAsync(db, type.ClrType):N0}");
            Commands = L.T("Copiaría de la SQLite de esta PC a SQL Server, por lotes y reanudable (si ya hay datos, solo lo que falte):") + "\n" + string.Join("\n", lines);
            Info(L.T("Simulación: no se copió nada."));
            return;
        }

        if (!await AskAsync(L.T("Copiar datos a SQL Server"),
            L.T("Se copiarán todas las tablas de la SQLite de esta PC a SQL Server. " +
                "Se puede repetir: si se corta, sigue donde quedó y no duplica. La SQLite no se borra. ¿Continuar?"),
            L.T("Copiar"))) return;

        var progress = new Progress<string>(Info);
        var fraction = new Progress<double>(f => Progress = f);
        // Runs on the thread pool with resume enabled. Text progress goes to the log, and the
        // fraction drives Progress directly.
        var results = await Task.Run(() => DataMigrator.MigrateAsync(
            local, new SimpleDbContextFactory(true, cs), progress, resume: true, fraction: fraction));
        Progress = 1;
        // A result that is not Ok is reported as "table target/source", for example "Orders
        // 80/100" when 80 of 100 rows arrived.
        var issues = results.Where(r => !r.Ok).ToList();
        if (issues.Count == 0) Ok(L.F("Copia completa: {0} tablas, {1:N0} filas, conteos verificados.", results.Count, results.Sum(r => r.Target)));
        else Fail(L.F("Copia con diferencias en {0} tabla(s): {1}", issues.Count, string.Join(", ", issues.Select(b => $"{b.Table} {b.Target}/{b.Source}"))));
    });

    /// <summary>Cambiar la app a SQL Server (queda guardado; se aplica al reiniciar).</summary>
    [RelayCommand]
    private Task SwitchToSqlServerAsync() => RunAsync(async () =>
    {
        // The connection fields must be complete even for the preview, since the preview echoes
        // the server, database and user.
        if (!NeedConnection(out var cs)) return;
        if (Simulate)
        {
            Commands = L.F("Guardaría en {0}:\n  Provider = SqlServer\n  Server = {1}\n  Database = {2}\n  User = {3}\n  Contraseña: cifrada con Windows (DPAPI), nunca en texto\nLa app usaría SQL Server al reiniciarse.",
                _settingsFile, Server.Trim(), Database.Trim(), User.Trim());
            Info(L.T("Simulación: no se cambió nada."));
            return;
        }
        if (!await AskAsync(L.T("Cambiar la app a SQL Server"),
            L.T("Desde el próximo inicio, esta app usará SQL Server. Confirme que ya probó la conexión, creó las tablas y copió los datos. " +
                "La SQLite queda como respaldo. ¿Cambiar?"), L.T("Cambiar a SQL Server"))) return;

        // Loaded only to keep the existing protected password when no new password was typed.
        var current = DatabaseSettings.Load(_settingsFile);
        new DatabaseSettings
        {
            Provider = "SqlServer",
            Server = Server.Trim(),
            Database = Database.Trim(),
            User = User.Trim(),
            TrustServerCertificate = Trust,
            ProtectedPassword = Password.Length > 0 ? Secrets.ProtectForUser(Password) : current?.ProtectedPassword,
        }.Save(_settingsFile);
        // The password is cleared after saving; HasSavedPassword tells the view one is stored, and
        // ConnectionString then reads it from the file.
        Password = "";
        HasSavedPassword = true;
        Ok(L.T("Listo: la app usará SQL Server al reiniciarse."));
    });

    // ------------------------------------------------------------------ Publicar la API (hosting)

    /// <summary>
    /// Publica la API (incluida en la app, sin compilar) en el hosting. La contraseña no se guarda.
    /// </summary>
    [RelayCommand]
    private Task PublishAsync() => RunAsync(async () =>
    {
        // Publishing needs a complete SQL Server connection, because the connection string goes
        // into the web.config sent to the host.
        if (!NeedConnection(out var cs)) return;
        if (string.IsNullOrWhiteSpace(PublishUrl) || string.IsNullOrWhiteSpace(SiteName) || string.IsNullOrWhiteSpace(DeployUser))
        { Fail(L.T("Complete la URL de publicación, el sitio y el usuario de publicación.")); return; }
        if (!ServerUrlOk(PublicApiUrl))
        { Fail(L.T("Escriba la dirección pública de la API (p. ej. https://miempresa.site4now.net/)."));
            return; }

        var opts = new WebDeployOptions(PublishUrl, SiteName, DeployUser);
        var settings = DeploySettings.Load(_deployFile);
        // La clave de la API: se crea la primera vez y se reutiliza en las siguientes publicaciones.
        var jwt = Secrets.Unprotect(settings.ProtectedJwtKey) ?? Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(48));
        // A new staging folder per run, so concurrent or leftover runs do not mix files; the
        // finally block deletes it.
        var stage = Path.Combine(Path.GetTempPath(), "dravonix-publicar-" + Guid.NewGuid().ToString("N"));
        // Null when Web Deploy is not installed. The preview still runs in that case; a real
        // publish stops below.
        var msDeploy = DeploymentScripts.FindMsDeploy();

        // Vista previa (también cuando no hay Web Deploy, para revisar antes de instalarlo).
        if (Simulate)
        {
            var source = ApiPackage.BundledFolder() is { } bundled
                ? L.F("Copiar la API incluida con la app: {0}", bundled)
                : ApiPackage.SourceProject() is { } project
                    ? ApiPackage.PublishCommand(project, stage)
                    : L.T("(esta instalación no incluye la API)");
            // In the preview, the connection string password is masked, the key is shown as "****"
            // and the Web Deploy arguments are masked.
            Commands = L.T("1) Preparar la API:") + $"\n{source}\n\n" +
                       L.T("2) web.config con la configuración (la contraseña y la clave van solo al servidor):") + $"\n{DeploymentScripts.Redact(DeploymentScripts.WebConfig(MaskPassword(cs), "****"), Password)}\n\n" +
                       L.T("3) Publicar con Web Deploy:") + $"\n\"{msDeploy ?? "msdeploy.exe"}\" {DeploymentScripts.WebDeployArguments(opts, stage, DeployPassword, mask: true)}\n\n" +
                       L.F("4) Probar {0}api/v1/salud", Normalize(PublicApiUrl));
            Info(msDeploy is null ? L.T("Simulación. Nota: Web Deploy (msdeploy) no está instalado en esta PC.") : L.T("Simulación: no se publicó nada."));
            return;
        }
        // Checked only here, after the preview, so users without Web Deploy can still review the
        // steps.
        if (msDeploy is null)
        { Fail(L.T("Falta Web Deploy (msdeploy.exe). Instálelo desde Microsoft o use \"Paquete para servidor propio\".")); return; }
        if (DeployPassword.Length == 0)
        { Fail(L.T("Escriba la contraseña de publicación (no se guarda).")); return; }
        if (!await AskAsync(L.T("Publicar la API"),
            L.F("Se publicará la API en el sitio \"{0}\" usando la base SQL Server indicada. ¿Continuar?", SiteName.Trim()), L.T("Publicar"))) return;
        // Whatever happens inside, the finally block clears DeployPassword and deletes the staging
        // folder, ignoring deletion errors.
        try
        {
            await ApiPackage.PrepareAsync(stage, new Progress<string>(Info));
            Progress = 0.4;
            // The real connection string and key are written only into the staged web.config that
            // is uploaded.
            await File.WriteAllTextAsync(Path.Combine(stage, "web.config"), DeploymentScripts.WebConfig(cs, jwt));

            Info(L.T("Publicando con Web Deploy…"));
            // Commands shows the masked arguments, while the runner receives the unmasked ones.
            Commands = $"\"{msDeploy}\" {DeploymentScripts.WebDeployArguments(opts, stage, DeployPassword, mask: true)}";
            var (code, output) = await _runner.RunAsync(msDeploy, DeploymentScripts.WebDeployArguments(opts, stage, DeployPassword, mask: false));
            // Both passwords are removed from the tool output before any of it is logged.
            output = DeploymentScripts.Redact(output, DeployPassword, Password);
            // The failure message keeps at most three output lines containing "Error", joined into
            // one line.
            if (code != 0)
            { Fail(L.F("Web Deploy falló ({0}): {1}", code, string.Join(" ", output.Split('\n').Where(l => l.Contains("Error", StringComparison.OrdinalIgnoreCase)).Take(3)).Trim())); return; }

            // The publish settings and protected key are saved only after msdeploy returns 0; the
            // deploy password is not part of them.
            Progress = 0.8;
            (settings with
            {
                PublishUrl = PublishUrl.Trim(),
                SiteName = SiteName.Trim(),
                User = DeployUser.Trim(),
                PublicApiUrl = PublicApiUrl.Trim(),
                ProtectedJwtKey = Secrets.ProtectForUser(jwt),
            }).Save(_deployFile);

            // One probe against the normalized public URL. A failure is still reported as
            // published but not yet answering.
            if (await _runner.HealthAsync(Normalize(PublicApiUrl)))
                Ok(L.F("API publicada y respondiendo en {0}. Use el QR en la app móvil.", Normalize(PublicApiUrl)));
            else
                Fail(L.F("Se publicó, pero {0}api/v1/salud no responde todavía. Revise que el hosting tenga .NET 10 (o espere un minuto).", Normalize(PublicApiUrl)));
            Progress = 1;
        }
        finally { DeployPassword = ""; try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } }
    });

    /// <summary>Arma la carpeta api\ lista para subir al hosting (sin credenciales de SQL).</summary>
    [RelayCommand]
    private Task CreatePackageAsync() => RunAsync(async () =>
    {
        // The package is always written to the desktop under a fixed file name.
        var zip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CyriLin-API-servidor.zip");
        if (Simulate)
        {
            // The preview includes the full installer script, which asks for the SQL Server
            // details at install time.
            Commands = L.F("Crearía {0} con:", zip) + $"\n  api\\ (" + L.T("la API lista para Windows") + $")\n  instalar-api.ps1\n  LEAME.txt\n" +
                       $"\n" + L.T("instalar-api.ps1 (pide los datos de SQL Server al instalar; la contraseña no queda en archivos):") + $"\n{DeploymentScripts.ServerPackageInstaller(Port)}";
            Info(L.T("Simulación: no se creó nada."));
            return;
        }
        // No SQL credentials are needed here, unlike PublishAsync; the installer on the server
        // asks for them.
        await ApiPackage.CreateServerZipAsync(zip, new Progress<string>(Info));
        Progress = 1;
        Ok(L.F("Paquete listo: {0}. Cópielo al servidor y ejecute instalar-api.ps1 como administrador.", zip));
    });

    private static string Normalize(string url) => url.Trim().EndsWith('/') ? url.Trim() : url.Trim() + "/";
    private static string MaskPassword(string cs) => ConnectionStrings.Mask(cs);

    /// <summary>
    /// Used by CreateSchemaAsync; the caller disposes the context.
    /// </summary>
    private static CyriLinDbContext SqlServerContext(string cs) => new(
        new DbContextOptionsBuilder<CyriLinDbContext>()
            .UseSqlServer(cs, o => o.CommandTimeout(120))
            .Options);

    /// <summary>
    /// The entity type is only known at run time, so reflection closes CountGeneric over it and
    /// awaits the returned Task&lt;int&gt;.
    /// </summary>
    private static async Task<int> CountAsync(CyriLinDbContext db, Type clr)
        => await (Task<int>)typeof(DatabaseModeViewModel)
            .GetMethod(nameof(CountGeneric), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .MakeGenericMethod(clr).Invoke(null, new object[] { db })!;

    /// <summary>
    /// Counts every row of the entity set in the given context.
    /// </summary>
    private static Task<int> CountGeneric<T>(CyriLinDbContext db) where T : class => db.Set<T>().CountAsync();
}
