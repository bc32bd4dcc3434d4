/*
 * Builds and coordinates the main window. It creates every screen's view model against one shared
 * database context factory and one status bar, filters the navigation menu by the signed-in user's
 * role, and wires change events so that edits on one screen reload the screens that depend on
 * them. After construction, InitializeAsync must be called. It optionally migrates the database,
 * loads each screen in a fixed order, starts the auto-refresh and the in-app scheduler, and then
 * runs the Windows service and update prompts without awaiting them. Selected page, menu open
 * state and collapsed sections all feed ApplySections, while skin, language and collapsed sections
 * are persisted through SkinService settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Diagnostics;
using CyriLin.Data.Licensing;
using CyriLin.Data.Security;
using CyriLin.Data.Sqlite;
using CyriLin.Desktop.Services;
using CyriLin.Desktop.Views;
using CyriLin.Core.Abstractions;
using CyriLin.Enrollment;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Service.Push;

namespace CyriLin.Desktop.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Passed to every child view model and exposed as Db; InitializeAsync creates one short-lived
    /// context from it only to run migrations.
    /// </summary>
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    /// <summary>
    /// When true, InitializeAsync applies pending EF Core migrations before any screen loads its
    /// data.
    /// </summary>
    private readonly bool _applyMigrations;
    /// <summary>
    /// When false, InitializeAsync reports the configuration error and returns before touching the
    /// database, so every screen stays unloaded.
    /// </summary>
    private readonly bool _connectionConfigured;
    /// <summary>
    /// Shown in the ready message at the end of InitializeAsync; the constructor also hands it to
    /// the database settings and mode view models.
    /// </summary>
    private readonly string _databaseLabel;

    /// <summary>
    /// Every Show* flag is derived from this item's Key, so the attribute re-raises all of them on
    /// each change; a new screen needs its flag listed here or the view will not switch.
    /// OnSelectedPageChanged turns header rows and null back into the previous selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHoy), nameof(ShowMarcas), nameof(ShowRelojes), nameof(ShowEmpleados), nameof(ShowEnrolamiento),
        nameof(ShowReportes), nameof(ShowAutomatizacion), nameof(ShowHorarios), nameof(ShowSitios), nameof(ShowUsuarios),
        nameof(ShowBitacora), nameof(ShowAjustes), nameof(ShowLicencia))]
    private NavigationItem? _selectedPage;

    /// <summary>
    /// Tab index of the Reportes screen; OpenReport sets it from the chosen card's Tab.
    /// </summary>
    [ObservableProperty]
    private int _reportsTab;

    /// <summary>
    /// Names of the menu sections this user has folded, read from and written to the per-user
    /// setting under CollapsedSettingKey.
    /// </summary>
    private readonly HashSet<string> _collapsedSections;

    /// <summary>
    /// Changing it re-runs ApplySections; ToggleSection ignores clicks while the menu is closed.
    /// </summary>
    [ObservableProperty]
    private bool _isMenuOpen = true;

    /// <summary>
    /// The field initializer bypasses OnCurrentSkinChanged, so the constructor applies this saved
    /// skin once itself; later changes are applied and saved by that handler.
    /// </summary>
    [ObservableProperty]
    private Skin _currentSkin = SkinService.LoadSaved();

    // Auto-update. Logout is delegated to the app shell via an event.
    public UpdatesViewModel Updates { get; } = new();

    /// <summary>
    /// The order of steps matters: License comes first so IsLocked can forward to it, CurrentUser
    /// must exist before Pages is filtered by role, and Status must exist before any child view
    /// model receives it.
    /// </summary>
    public MainWindowViewModel(IDbContextFactory<CyriLinDbContext> db, DriverRegistry drivers, AttendanceSyncService sync,
        bool applyMigrations, bool connectionConfigured, string databaseLabel = "", string dbProvider = "Sqlite",
        string dbConnection = "", AppUser? currentUser = null, string localSqliteConnection = "", LicenseViewModel? license = null)
    {
        // When no license view model is passed in, one is built here with null for each optional
        // product setting.
        License = license ?? new LicenseViewModel(
            new ProductLicense(BiometricoLicense.Options(null, null, null), null, null, null, null, null), db, null);
        // IsLocked only forwards License.IsLocked, so it is re-raised whenever the license reports
        // a change; RefreshPage reads it.
        License.Changed += () => OnPropertyChanged(nameof(IsLocked));

        // A blank or whitespace value falls back to the default SQLite connection string, and the
        // same result goes to both DatabaseSettings and DatabaseMode.
        var localSqlite = string.IsNullOrWhiteSpace(localSqliteConnection) ? SqliteDatabase.DefaultConnectionString : localSqliteConnection;
        DatabaseSettings = new DatabaseSettingsViewModel(dbProvider, databaseLabel, localSqlite);

        _db = db;
        _applyMigrations = applyMigrations;
        _connectionConfigured = connectionConfigured;
        _databaseLabel = databaseLabel;

        // Without a signed-in user the window runs as an Admin-role account, so IsAdmin is true
        // and the admin-only loading in InitializeAsync takes place.
        CurrentUser = currentUser ?? new AppUser
        {
            UserName = "admin",
            FullName = "Administrador",
            Role = AppRole.Admin,
        };

        // Only pages this role may see enter the menu; the built list mixes header rows with page
        // rows, told apart by IsHeader and IsPage.
        Pages = NavSections.Build(AllPages().Where(p => Permissions.CanSee(CurrentUser.Role, p.Key)));
        // The folded sections must be read before the first ApplySections call two lines below.
        _collapsedSections = NavSections.Parse(SkinService.ReadSetting(CollapsedSettingKey));
        // Sets the backing field rather than the property, so OnSelectedPageChanged does not run
        // before the child view models exist; First throws if the role can see no page at all.
        _selectedPage = Pages.First(p => p.IsPage);
        ApplySections();
        // Needed once here because the _currentSkin field initializer does not trigger
        // OnCurrentSkinChanged.
        SkinService.Apply(_currentSkin);

        Status = new StatusViewModel();
        // Lets long database-settings jobs report progress through the shared status bar.
        DatabaseSettings.RunWithProgress = Status.RunWithProgressAsync;
        // Company is still null at this point; the lambda only reads it later, and it yields null
        // until Company is assigned further down.
        DatabaseMode = new DatabaseModeViewModel(dbProvider, databaseLabel, localSqlite, new DeploymentRunner(), () => Company?.Name, null, null);

        Attendance = new AttendanceViewModel(db, sync, Status);
        Devices = new DevicesViewModel(db, drivers, sync, Status);
        Employees = new EmployeesViewModel(db, Status);
        Enrollment = new EnrollmentViewModel(db,
            new CyriLin.Enrollment.Services.DriverRegistryConnector(drivers, null),
            EnrollmentDefaults.CreateRegistry(new IEnrollmentAdapter[] { new PushEnrollmentAdapter() }),
            Status);
        PushDevices = new PushDevicesViewModel(db, Status);
        Reports = new ReportsViewModel(db, Status);
        Today = new TodayViewModel(db, Status);

        // Push device changes reload the device list, then enrolment, then today's summary, each
        // awaited in turn.
        PushDevices.DevicesChanged += async () =>
        {
            await Devices.LoadAsync();
            await Enrollment.LoadAsync();
            await Today.RefreshAsync();
        };

        Automation = new AutomationViewModel(db, drivers, Status, dbProvider, dbConnection);
        Schedules = new SchedulesViewModel(db, Status);
        AttendanceReports = new AttendanceReportsViewModel(db, Status);
        InconsistencyReports = new InconsistencyReportsViewModel(db, Status);
        // Authorising from the inconsistency report needs both edit rights and access to the
        // Horarios page, because the handler below navigates there.
        InconsistencyReports.CanAuthorize = CanEdit && Permissions.CanSee(CurrentUser.Role, "horarios");
        // Each day arrives as a date and becomes that day at 00:00. A department id with no match
        // falls back to the all-departments entry. The handler then switches to Horarios, opens
        // the authorisations tab and starts the search without awaiting it.
        InconsistencyReports.AuthorizeRequested += (from, to, department, employee) =>
        {
            var authorizations = Schedules.Authorizations;
            authorizations.From = from.ToDateTime(TimeOnly.MinValue);
            authorizations.To = to.ToDateTime(TimeOnly.MinValue);
            authorizations.EmployeeFilter = employee;
            authorizations.Department = authorizations.Departments.FirstOrDefault(d => d.Id == department)
                ?? AttendanceReportsViewModel.AllDepartments;
            // Setting SelectedPage runs OnSelectedPageChanged, which refreshes the menu; First
            // throws if horarios is not among this role's pages.
            SelectedPage = Pages.First(p => p.Key == "horarios");
            Schedules.SelectedTab = SchedulesViewModel.AuthorizationsTab;
            _ = authorizations.SearchAsync();
        };

        Company = new CompanySettingsViewModel(db, Status);
        // Only a change to Name affects HasCompanyName, so other company properties are ignored
        // here.
        Company.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "Name")
                OnPropertyChanged(nameof(HasCompanyName));
        };
        // LogoutText, LogoutTip and UserText are computed from the current language, so they are
        // re-raised on every change.
        L.Changed += () => { OnPropertyChanged(nameof(LogoutText)); OnPropertyChanged(nameof(LogoutTip)); OnPropertyChanged(nameof(UserText)); };

        Sites = new SitesViewModel(db, Status);
        Users = new UsersViewModel(db, Status, CurrentUser.UserName);
        Audit = new AuditViewModel(db, Status);

        // Catalog edits in Schedules reload the employee options and list, plus the department
        // lists of both report view models.
        Schedules.CatalogsChanged += async () =>
        {
            await Employees.LoadOptionsAsync();
            await Employees.SearchAsync();
            await AttendanceReports.LoadDepartmentsAsync();
            await InconsistencyReports.LoadDepartmentsAsync();
        };
        // Employee edits reload the schedule departments, positions and assignments, in that
        // order.
        Employees.EmployeesChanged += async () =>
        {
            await Schedules.Departments.LoadAsync();
            await Schedules.Positions.LoadAsync();
            await Schedules.Assignments.LoadAsync();
        };
        // Enrollment.EmployeesChanged gets a second handler further down that reruns the employee
        // search; both run on each event.
        Enrollment.EmployeesChanged += async () =>
        {
            await Employees.LoadOptionsAsync();
            await Schedules.LoadAsync();
        };
        // A language change reloads the employee options without awaiting them, so option text
        // follows the new language.
        L.Changed += () => { _ = Employees.LoadOptionsAsync(); };
        // After an automated download, today's summary, the attendance search and the device list
        // are reloaded.
        Automation.Downloaded += async () =>
        {
            await Today.RefreshAsync();
            await Attendance.SearchAsync();
            await Devices.LoadAsync();
        };
        // From here on, several handlers attach to the same events and each one runs per event.
        // For example, Devices.Synced refreshes Today and also reruns the attendance and employee
        // searches, while Devices.DevicesChanged reloads the device lists of Reports, Enrollment
        // and Attendance.
        Attendance.Synced += async () => await Today.RefreshAsync();
        Devices.Synced += async () => await Today.RefreshAsync();
        Devices.DevicesChanged += async () => await Reports.LoadDevicesAsync();
        Enrollment.EmployeesChanged += async () => await Employees.SearchAsync();
        Devices.DevicesChanged += async () => await Enrollment.LoadAsync();
        Devices.DevicesChanged += async () => await Attendance.LoadDevicesAsync();
        Devices.Synced += async () =>
        {
            await Attendance.SearchAsync();
            await Employees.SearchAsync();
        };
        Attendance.Synced += async () =>
        {
            await Devices.LoadAsync();
            await Employees.SearchAsync();
        };
    }

    // The signed-in account. Everything is filtered by this object's permissions (see CyriLin.Data.Security.Permissions).
    public AppUser CurrentUser { get; }
    /// <summary>
    /// Joins full name and role name with a middle dot; LogoutTip appends this same text.
    /// </summary>
    public string UserText => CurrentUser.FullName + " · " + Permissions.RoleName(CurrentUser.Role);
    public bool IsAdmin => CurrentUser.Role == AppRole.Admin;
    /// <summary>
    /// Edit rights are decided by the role alone.
    /// </summary>
    public bool CanEdit => CyriLin.Data.Security.Permissions.CanEdit(CurrentUser.Role);

    /// <summary>
    /// Raised by the Logout command and handled by the app shell.
    /// </summary>
    public event Func<Task>? LogoutRequested;

    /// <summary>
    /// With no subscriber the command returns a completed task and nothing happens.
    /// </summary>
    [RelayCommand]
    private Task Logout() => LogoutRequested?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Stops the periodic refresh of the Hoy view and starts stopping the automation without
    /// waiting for it to finish.
    /// </summary>
    public void Shutdown()
    {
        Today.StopAutoRefresh();
        _ = Automation.StopAsync();
    }

    /// Every screen with its icon, colour and section in the menu.
        private static IReadOnlyList<NavigationItem> AllPages() =>
        [
            new NavigationItem("hoy", "Hoy", "Presentes, ausentes y relojes",
                "F1 M6,3H8V1.5H10V3H14V1.5H16V3H18A2,2 0 0,1 20,5V19A2,2 0 0,1 18,21H6A2,2 0 0,1 4,19V5A2,2 0 0,1 6,3Z M6,8.5V19H18V8.5Z M12.5,11H16V14.5H12.5Z",
                "#00A79D", "Operación"),
            new NavigationItem("marcas", "Marcas", "Consultar y descargar marcas",
                "F1 M12,2A10,10 0 1,0 12,22A10,10 0 1,0 12,2Z M12,4.5A7.5,7.5 0 1,1 12,19.5A7.5,7.5 0 1,1 12,4.5Z M11,6.5H13V11.4L16.6,13.9L15.4,15.5L11,12.5Z",
                "#2F80ED", "Operación"),
            new NavigationItem("reportes", "Reportes", "Primero y último, asistencia, inconsistencias",
                "F1 M6,2H14L20,8V20A2,2 0 0,1 18,22H6A2,2 0 0,1 4,20V4A2,2 0 0,1 6,2Z M13.5,3.5V8.5H18.5Z M7,19H9.5V13H7Z M10.75,19H13.25V10.5H10.75Z M14.5,19H17V15H14.5Z",
                "#EB5757", "Operación"),
            new NavigationItem("empleados", "Empleados", "Personas registradas",
                "M9,4A3.5,3.5 0 1,1 9,11A3.5,3.5 0 1,1 9,4Z M2,20C2,15.5 5.5,13 9,13C12.5,13 16,15.5 16,20Z M16.5,5A3,3 0 1,1 16.5,11A3,3 0 1,1 16.5,5Z M17.5,13C20,13.4 22,15.5 22,19H17.8C17.6,16.8 16.8,14.6 15.4,13.4C16.1,13.1 16.8,13 17.5,13Z",
                "#27AE60", "Personal"),
            new NavigationItem("enrolamiento", "Enrolamiento", "Huellas, rostros y usuarios",
                "M10,4A4,4 0 1,1 10,12A4,4 0 1,1 10,4Z M2,20C2,16 6,14 10,14C12,14 13.5,14.4 14.7,15.1V20Z M18,12H20V15H23V17H20V20H18V17H15V15H18Z",
                "#9B51E0", "Personal"),
            new NavigationItem("horarios", "Horarios", "Turnos, rotaciones y departamentos",
                "F1 M5,3H7V1.5H9V3H13V1.5H15V3H17A2,2 0 0,1 19,5V10.2A6.5,6.5 0 0,0 11.2,19H5A2,2 0 0,1 3,17V5A2,2 0 0,1 5,3Z M5,8V17H10.6A6.5,6.5 0 0,1 17,10.1V8Z M17,11.5A5.25,5.25 0 1,1 17,22A5.25,5.25 0 1,1 17,11.5Z M17,13A3.75,3.75 0 1,0 17,20.5A3.75,3.75 0 1,0 17,13Z M16.3,14.2H17.7V16.5L19.3,17.5L18.6,18.7L16.3,17.3Z",
                "#0EA5E9", "Personal"),
            new NavigationItem("sitios", "Sitios", "Geocercas y app móvil",
                "F1 M12,2A7,7 0 0,1 19,9C19,14.25 12,22 12,22C12,22 5,14.25 5,9A7,7 0 0,1 12,2Z M12,6.5A2.5,2.5 0 1,0 12,11.5A2.5,2.5 0 1,0 12,6.5Z",
                "#0EA5E9", "Personal"),
            new NavigationItem("relojes", "Relojes", "Equipos biométricos",
                "F1 M6,2H18A2,2 0 0,1 20,4V20A2,2 0 0,1 18,22H6A2,2 0 0,1 4,20V4A2,2 0 0,1 6,2Z M7,5H17V11H7Z M12,13.5A3,3 0 1,1 12,19.5A3,3 0 1,1 12,13.5Z",
                "#F2994A", "Equipos"),
            new NavigationItem("automatizacion", "Automatización", "Descarga programada y servicio",
                "F1 M10.2,2H13.8L14.3,4.6C15,4.9 15.7,5.3 16.3,5.8L18.8,4.9L20.6,8L18.6,9.7C18.7,10.5 18.7,11.3 18.6,12.1L20.6,13.8L18.8,16.9L16.3,16C15.7,16.5 15,16.9 14.3,17.2L13.8,19.8H10.2L9.7,17.2C9,16.9 8.3,16.5 7.7,16L5.2,16.9L3.4,13.8L5.4,12.1C5.3,11.3 5.3,10.5 5.4,9.7L3.4,8L5.2,4.9L7.7,5.8C8.3,5.3 9,4.9 9.7,4.6Z M12,7.9A3,3 0 1,0 12,13.9A3,3 0 1,0 12,7.9Z",
                "#6366F1", "Equipos"),
            new NavigationItem("usuarios", "Usuarios", "Acceso a la app y roles",
                "F1 M9,3A4,4 0 1,1 9,11A4,4 0 1,1 9,3Z M2,20C2,16 5,13.5 9,13.5C10.5,13.5 11.8,13.9 12.9,14.5V20Z M18,11L23,13V16.5C23,19.3 20.9,21.6 18,22.3C15.1,21.6 13,19.3 13,16.5V13Z M18,13.2L15,14.4V16.5C15,18.2 16.2,19.6 18,20.2Z",
                "#64748B", "Administración"),
            new NavigationItem("bitacora", "Bitácora", "Quién hizo qué y cuándo",
                "F1 M3,4H10A3,3 0 0,1 12,4.8A3,3 0 0,1 14,4H21V19H14.5A2.5,2.5 0 0,0 12,20.5A2.5,2.5 0 0,0 9.5,19H3Z M5,6V17H9.5A4.5,4.5 0 0,1 11,17.3V6.5A1.5,1.5 0 0,0 10,6Z M13,17.3A4.5,4.5 0 0,1 14.5,17H19V6H14A1.5,1.5 0 0,0 13,6.5Z M14.5,8.5H17.5V10H14.5Z M14.5,11.5H17.5V13H14.5Z",
                "#A16207", "Administración"),
            new NavigationItem("ajustes", "Ajustes", "Base de datos y conexión",
                "F1 M12,2C7,2 4,3.6 4,5.5V18.5C4,20.4 7,22 12,22C17,22 20,20.4 20,18.5V5.5C20,3.6 17,2 12,2Z M12,4C15.9,4 18,5 18,5.5C18,6 15.9,7 12,7C8.1,7 6,6 6,5.5C6,5 8.1,4 12,4Z M6,8.3C7.5,8.9 9.6,9.2 12,9.2C14.4,9.2 16.5,8.9 18,8.3V11.5C18,12 15.9,13 12,13C8.1,13 6,12 6,11.5Z M6,14.3C7.5,14.9 9.6,15.2 12,15.2C14.4,15.2 16.5,14.9 18,14.3V18.5C18,19 15.9,20 12,20C8.1,20 6,19 6,18.5Z",
                "#475569", "Administración"),
            new NavigationItem("licencia", "Licencia", "Prueba, activación y compra",
                "F1 M9,3A4,4 0 1,1 9,11A4,4 0 1,1 9,3Z M2,20C2,16 5,13.5 9,13.5C10.5,13.5 11.8,13.9 12.9,14.5V20Z M18,11L23,13V16.5C23,19.3 20.9,21.6 18,22.3C15.1,21.6 13,19.3 13,16.5V13Z M18,13.2L15,14.4V16.5C15,18.2 16.2,19.6 18,20.2Z",
                "#7C3AED", "Administración"),
        ];

    /// <summary>
    /// The theme, language and logout buttons take their icons from the same NavIcons set as the
    /// menu, under fixed keys.
    /// </summary>
    public static Avalonia.Media.IImage ThemeIcon => NavIcons.Get("tema");
    public static Avalonia.Media.IImage LanguageIcon => NavIcons.Get("idioma");
    public static Avalonia.Media.IImage LogoutIcon => NavIcons.Get("salir");
    // "Cerrar sesión" in caps. `L.T` (not the compiled resource): `x:Static` cannot switch language at runtime.
    public string LogoutText => CyriLin.Core.Localization.L.T("Cerrar sesión").ToUpper(CultureInfo.CurrentCulture);
    /// <summary>
    /// Re-raised by the Company PropertyChanged handler in the constructor whenever Name changes.
    /// </summary>
    public bool HasCompanyName => !string.IsNullOrWhiteSpace(Company.Name);
    public string LogoutTip => CyriLin.Core.Localization.L.T("Cerrar sesión") + " — " + UserText;
    /// <summary>The Ajustes screen (database and connection) is shown when selected in the menu.</summary>
    public bool ShowAjustes => SelectedPage?.Key == "ajustes";

    /// <summary>The Licencia screen is shown when selected in the menu.</summary>
    public bool ShowLicencia => SelectedPage?.Key == "licencia";
    public LicenseViewModel License { get; }
    /// <summary>
    /// Forwarding property, re-raised from License.Changed in the constructor.
    /// </summary>
    public bool IsLocked => License.IsLocked;

    /// <summary>The screens the user sees in the menu (filtered by role).</summary>
    public IReadOnlyList<NavigationItem> Pages { get; }

    /// <summary>
    /// Each flag compares the selected key with one page key, so at most one is true; an unknown
    /// key leaves all of them false.
    /// </summary>
    public bool ShowUsuarios => SelectedPage?.Key == "usuarios";
    public bool ShowBitacora => SelectedPage?.Key == "bitacora";
    public bool ShowHoy => SelectedPage?.Key == "hoy";
    public bool ShowMarcas => SelectedPage?.Key == "marcas";
    public bool ShowRelojes => SelectedPage?.Key == "relojes";
    public bool ShowEmpleados => SelectedPage?.Key == "empleados";
    public bool ShowEnrolamiento => SelectedPage?.Key == "enrolamiento";
    public bool ShowReportes => SelectedPage?.Key == "reportes";
    public bool ShowAutomatizacion => SelectedPage?.Key == "automatizacion";
    public bool ShowHorarios => SelectedPage?.Key == "horarios";
    public bool ShowSitios => SelectedPage?.Key == "sitios";

    [RelayCommand]
    private void ToggleMenu() => IsMenuOpen = !IsMenuOpen;

    /// <summary>
    /// Selects the first page row in the menu, the same row chosen at construction.
    /// </summary>
    [RelayCommand]
    private void ShowToday() => SelectedPage = Pages.First(p => p.IsPage);

        /// <summary>The card grid on the Reportes screen.</summary>
        public IReadOnlyList<ReportCard> ReportCards => ReportCard.All;

    [RelayCommand]
    private void OpenReport(ReportCard? card)
    {
        // A null card is ignored and changes nothing.
        if (card is null)
            return;

        // The card's kind is matched to its option in the full option list; First throws if no
        // option has that kind.
        if (card.AttendanceKind is { } attendanceKind)
            AttendanceReports.Kind = ReportKindOption.All.First(o => o.Kind == attendanceKind);

        if (card.InconsistencyKind is { } inconsistencyKind)
            InconsistencyReports.Kind = InconsistencyKindOption.All.First(o => o.Kind == inconsistencyKind);

        // The tab switches last, after the report kinds are set.
        ReportsTab = card.Tab;
    }

    [RelayCommand]
    private Task RefreshPage()
    {
        // While the license is locked, refresh does nothing.
        if (IsLocked)
            return Task.CompletedTask;

        // Each page reloads through its own view model. Automation.Refresh returns no task, so it
        // runs on the thread pool. Licencia and unknown keys complete at once.
        return SelectedPage?.Key switch
        {
            "hoy" => Today.RefreshAsync(),
            "marcas" => Attendance.SearchAsync(),
            "relojes" => Devices.LoadAsync(),
            "empleados" => Employees.SearchAsync(),
            "enrolamiento" => Enrollment.LoadAsync(),
            "horarios" => Schedules.LoadAsync(),
            "sitios" => Sites.LoadAsync(),
            "reportes" => Reports.SearchAsync(),
            "automatizacion" => Task.Run(Automation.Refresh),
            "usuarios" => Users.LoadAsync(),
            "bitacora" => Audit.SearchAsync(),
            "ajustes" => Company.LoadAsync(),
            _ => Task.CompletedTask,
        };
    }

    [RelayCommand]
    private void GoToPage(string? key)
    {
        // Only page rows match, so a header key or an unknown key leaves the selection as it is.
        var page = Pages.FirstOrDefault(p => p.IsPage && p.Key == key);
        if (page != null)
            SelectedPage = page;
    }

    /// <summary>
    /// Per-user key; for the user admin it reads menu.collapsed.admin.
    /// </summary>
    private string CollapsedSettingKey => "menu.collapsed." + CurrentUser.UserName;

    [RelayCommand]
    private void ToggleSection(string? section)
    {
        // Empty section names and clicks while the menu is closed are ignored.
        if (string.IsNullOrEmpty(section) || !IsMenuOpen)
            return;

        // Remove returns false when the name is absent, so one call toggles: a folded section
        // unfolds and an open one folds.
        if (!_collapsedSections.Remove(section))
            _collapsedSections.Add(section);

        // The new set is saved before the menu is re-laid out.
        SkinService.WriteSetting(CollapsedSettingKey, NavSections.Serialize(_collapsedSections));
        ApplySections();
    }

    /// <summary>
    /// Re-run whenever the selected page, menu open state or folded sections change.
    /// </summary>
    private void ApplySections() => NavSections.Apply(Pages, _collapsedSections, IsMenuOpen, SelectedPage);

    public IReadOnlyList<Skin> Skins => SkinService.All;

    [RelayCommand]
    private void ApplySkin(Skin skin) => CurrentSkin = skin;

    public StatusViewModel Status { get; }
    public IDbContextFactory<CyriLinDbContext> Db => _db;
    public AttendanceViewModel Attendance { get; }
    public DevicesViewModel Devices { get; }
    public EmployeesViewModel Employees { get; }
    public EnrollmentViewModel Enrollment { get; }
    public ReportsViewModel Reports { get; }
    public TodayViewModel Today { get; }
    public AutomationViewModel Automation { get; }
    public SchedulesViewModel Schedules { get; }
    public PushDevicesViewModel PushDevices { get; }
    public UsersViewModel Users { get; }
    public DatabaseSettingsViewModel DatabaseSettings { get; }
    public DatabaseModeViewModel DatabaseMode { get; }
    public AuditViewModel Audit { get; }
    public AttendanceReportsViewModel AttendanceReports { get; }
    public InconsistencyReportsViewModel InconsistencyReports { get; }
    public CompanySettingsViewModel Company { get; }
    public SitesViewModel Sites { get; }

    /// <summary>
    /// Runs in the background after startup. Service prompts are offered only to admins, and only
    /// when Updates has a confirm callback wired in.
    /// </summary>
    private async Task AfterStartupAsync()
    {
        try
        {
            if (IsAdmin && Updates.ConfirmAsync is { } confirm)
            {
                var state = WindowsServiceManager.GetState();
                // NotInstalled and Unknown both count as not installed.
                bool installed = state is not (ServiceState.NotInstalled or ServiceState.Unknown);

                // A fresh install with no service offers to install it. After an update to a new
                // version, an installed service is offered the same update. A declined install
                // prompt never reaches the update branch, because that branch needs the service
                // installed.
                if (UpdateService.JustInstalled && !installed
                    && await confirm(
                        L.T("Servicio de Windows"),
                        L.T("¿Instalar ahora el servicio de Windows? Descarga las marcas aunque nadie tenga la app abierta. Windows pedirá permiso de administrador. También puede hacerlo después en Automatización."),
                        L.T("Instalar servicio")))
                {
                    await InstallOrUpdateServiceAsync();
                }
                else if (UpdateService.JustUpdatedTo is { } version && installed
                    && await confirm(
                        L.T("Servicio de Windows"),
                        L.F("La app se actualizó a la versión {0}. ¿Actualizar también el servicio de Windows? Windows pedirá permiso de administrador.", version),
                        L.T("Actualizar servicio")))
                {
                    await InstallOrUpdateServiceAsync();
                }
            }

            // The startup update check runs only when the saved setting allows it; a non-null
            // result is news shown with a hint on where to install it.
            if (LoadUpdateSettings().CheckOnStartup && await Updates.RunCheckAsync(true) is { } news)
                Status.Info(news + " " + L.T("Instálela en Ajustes > Actualizaciones."));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Must be called once after construction. Screens load one at a time, so a failure stops the
    /// remaining loads and is reported in the status bar.
    /// </summary>
    public async Task InitializeAsync()
    {
        // License startup is not awaited and runs alongside the database work.
        _ = License.StartupAsync();

        if (!_connectionConfigured)
        {
            Status.Error(L.T("Falta configurar SQL Server: escriba la contraseña en appsettings.json (junto al .exe) y reinicie, o use \"Provider\": \"Sqlite\"."));
            return;
        }

        try
        {
            Status.Info(L.T("Conectando a la base de datos..."));
            // The context used for migration is disposed before any screen loads its data.
            await using (var db = await _db.CreateDbContextAsync())
            {
                if (_applyMigrations)
                    await db.Database.MigrateAsync();
            }

            // Device lists load before the attendance search, and employee options before the
            // employee search.
            await Devices.LoadAsync();
            await PushDevices.LoadAsync();
            await Attendance.LoadDevicesAsync();
            await Attendance.SearchAsync();
            await Employees.LoadOptionsAsync();
            await Employees.SearchAsync();
            await Schedules.LoadAsync();
            // The Sites screen is loaded only when the role may see it.
            if (Permissions.CanSee(CurrentUser.Role, "sitios"))
                await Sites.LoadAsync();
            await AttendanceReports.LoadDepartmentsAsync();
            await InconsistencyReports.LoadDepartmentsAsync();
            // Users, company settings and the audit log load only for administrators.
            if (IsAdmin)
            {
                await Users.LoadAsync();
                await Company.LoadAsync();
                await Audit.LoadActionsAsync();
                await Audit.SearchAsync();
            }
            await Enrollment.LoadAsync();
            await Reports.LoadDevicesAsync();
            await Today.RefreshAsync();
            // Auto-refresh receives a callback reporting whether the Hoy screen is currently
            // shown.
            Today.StartAutoRefresh(() => ShowHoy);
            Automation.Refresh();
            Automation.StartInAppScheduler();
            Status.Info(L.F("Listo. Base de datos: {0}", _databaseLabel));
            // Not awaited, so the ready message appears before any service or update prompt.
            _ = AfterStartupAsync();
        }
        catch (Exception ex)
        {
            // The full exception is logged, while the status bar shows only the innermost message.
            ErrorLog.Write("InitializeAsync", ex);
            Status.Error(L.F("No se pudo abrir la base de datos: {0}", ex.GetBaseException().Message));
        }
    }

    /// <summary>
    /// Uses the saved language code, or L.DefaultLanguage when none is saved.
    /// </summary>
    public static string LoadSavedLanguage() => SkinService.ReadSetting("lang") ?? L.DefaultLanguage();

    /// <summary>
    /// First throws if the active language code is not in Languages.
    /// </summary>
    public LanguageOption CurrentLanguage => Languages.First(l => l.Code == L.Language);

    [RelayCommand]
    private Task SetLanguage(string code)
    {
        // Choosing the active language skips the save and the reload.
        if (code == L.Language)
            return Task.CompletedTask;

        // The language is switched and saved before the lists reload, so they reload with
        // translated text. It is switched outside the async reload: the culture set inside an
        // async method is undone when that method returns.
        L.SetLanguage(code);
        SkinService.WriteSetting("lang", code);
        OnPropertyChanged(nameof(CurrentLanguage));
        return ReloadTranslatedAsync();
    }

    /// <summary>
    /// Reloads the lists whose text depends on the language, one after another.
    /// </summary>
    private async Task ReloadTranslatedAsync()
    {
        try
        {
            await Devices.LoadAsync();
            await Attendance.LoadDevicesAsync();
            await Attendance.SearchAsync();
            await Employees.SearchAsync();
            await Enrollment.SearchAsync();
            // Users and the audit log are loaded only for administrators (InitializeAsync).
            if (IsAdmin)
            {
                await Users.LoadAsync();
                await Audit.LoadActionsAsync();
                await Audit.SearchAsync();
            }
            Status.Info(L.T("Idioma cambiado a español."));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clicking a header row toggles its section and restores the previous selection. A null
    /// selection after a real page is replaced by that page.
    /// </summary>
    partial void OnSelectedPageChanged(NavigationItem? oldValue, NavigationItem? newValue)
    {
        if (newValue is { IsHeader: true })
        {
            ToggleSection(newValue.Section);
            // This assignment re-enters the handler with the old page, which runs ApplySections
            // there.
            SelectedPage = oldValue;
            return;
        }

        if (newValue is null && oldValue is not null)
            SelectedPage = oldValue;

        ApplySections();
    }

    /// <summary>
    /// Opening or closing the menu changes how sections are laid out.
    /// </summary>
    partial void OnIsMenuOpenChanged(bool value) => ApplySections();

    /// <summary>
    /// Each skin change is applied to the window at once and saved for the next start.
    /// </summary>
    partial void OnCurrentSkinChanged(Skin value)
    {
        SkinService.Apply(value);
        SkinService.Save(value);
    }

    /// <summary>
    /// CurrentLanguage looks up the active code here, so each language L can switch to needs an
    /// entry.
    /// </summary>
    public static IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new LanguageOption("es", "Español", "ES"),
        new LanguageOption("en", "English", "EN"),
    ];

    /// <summary>
    /// Reads the update settings, passing null for both arguments.
    /// </summary>
    internal static UpdateSettings LoadUpdateSettings() => UpdateSettings.Load(null, null);

    private async Task InstallOrUpdateServiceAsync()
    {
        // A null result means success; any other value is the error text shown in the status bar.
        var error = await WindowsServiceManager.InstallOrUpdateAsync();
        if (error == null)
            Status.Info(L.T("Servicio de Windows instalado o actualizado."));
        else
            Status.Error(error);
        // Refreshed in both cases, so the Automatización screen shows the new service state.
        Automation.Refresh();
    }
}
