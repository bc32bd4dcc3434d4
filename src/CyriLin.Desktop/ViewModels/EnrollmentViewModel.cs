/*
 * Drives the employee enrollment screen: it lists active employees from the database with their
 * stored fingerprint, face and palm templates, edits one employee in a form, and runs commands
 * that save, capture on a chosen device, push, pull, unenroll or delete. Each command opens its
 * own short-lived database context from the factory and passes the device work to
 * EnrollmentService or SyncService. The resulting OperationReport is prepended to Report and
 * summarized on the shared StatusViewModel. Selected ties the parts together: setting it copies
 * the row into the New* form fields and reloads Templates, and SearchAsync restores it after
 * rebuilding the list. After most changes the commands re-run SearchAsync and LoadTemplatesAsync
 * and raise EmployeesChanged.
 */
using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Data;
using CyriLin.Data.Security;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Import;
using CyriLin.Enrollment.Services;
using CyriLin.Enrollment.Usb;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Enrolamiento pensado para personal no técnico: elegir empleado → elegir en qué reloj se captura →
/// dar el dedo/cara en ese reloj → la app y el resto de relojes quedan con la plantilla. Desde otros
/// relojes solo propaga (no capturan). Desenrolar/borrar siempre en todos los relojes.
/// </summary>
public partial class EnrollmentViewModel : ObservableObject
{
    /// <summary>
    /// Factory for the database; every method creates and disposes its own context instead of
    /// holding one open.
    /// </summary>
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly IDeviceConnector _connector;
    private readonly EnrollmentAdapterRegistry _adapters;
    /// <summary>
    /// Shared status bar: most commands run through its RunAsync or RunWithProgressAsync and report
    /// with Info or Error.
    /// </summary>
    private readonly StatusViewModel _status;
    /// <summary>
    /// Token source of the enrollment currently running, kept only so CancelEnroll can cancel it;
    /// each EnrollAsync replaces it.
    /// </summary>
    private CancellationTokenSource? _enrollCts;

    /// <summary>
    /// Rows shown in the grid, rebuilt from scratch by every SearchAsync.
    /// </summary>
    public ObservableCollection<EnrollEmployeeRow> Employees { get; } = new();
    /// <summary>
    /// Active devices offered as capture targets; filled by LoadAsync, and its count is the number
    /// quoted in the unenroll and delete prompts.
    /// </summary>
    public ObservableCollection<Option<int>> DeviceOptions { get; } = new();

    /// <summary>
    /// Text matched against code or name when SearchAsync runs; changing it does not re-run the
    /// search in this class.
    /// </summary>
    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private EnrollEmployeeRow? _selected;
    /// <summary>Reloj donde se va a capturar (el captor ve paso a paso qué hay que hacer) o null si solo se
    /// van a propagar plantillas que ya existen en la app.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StepDevice))] private Option<int>? _captureDevice;
    /// <summary>
    /// Defaults to the first type option, fingerprint, so the finger picker starts visible.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFingerCapture))] private Option<BiometricType> _captureType = TypeOptions[0];
    /// <summary>Texto + índice del dedo (nulo = aún no se eligió).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FingerIndex))] private Option<int>? _finger = FingerOptions[6];
    /// <summary>
    /// Passed to on-device enrollment and to USB finger saves to decide whether the new template is
    /// sent to the other devices.
    /// </summary>
    [ObservableProperty] private bool _propagate = true;
    [ObservableProperty] private string _enrollMessage = "";
    /// <summary>
    /// Running log of operation reports, newest first, because Show and the import and delete paths
    /// prepend to it.
    /// </summary>
    [ObservableProperty] private string _report = "";
    /// <summary>
    /// Set and cleared only by WithSpinnerAsync.
    /// </summary>
    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private string _workingText = "";
    /// <summary>
    /// Finger index 0–9 as a plain int for the finger picker.
    /// </summary>
    public int FingerIndex
    {
        get => Finger!.Value;
        // Out-of-range values are clamped, so 12 selects option 9 and -1 selects option 0.
        set => Finger = FingerOptions[Math.Clamp(value, 0, 9)];
    }

    /// <summary>
    /// Computed from Templates on each read; Templates changes do not notify this property, so
    /// LoadTemplatesAsync raises its change by hand.
    /// </summary>
    public IReadOnlyCollection<int> RegisteredFingers =>
        Templates.Where(t => t.IsFinger).Select(t => t.Index).ToHashSet();
    /// <summary>
    /// Stored templates of the selected employee, sorted by type then index.
    /// </summary>
    public ObservableCollection<TemplateRow> Templates { get; } = new();
    public bool StepDevice => CaptureDevice is not null;
    public bool IsFingerCapture => CaptureType.Value == BiometricType.Fingerprint;

    /// <summary>
    /// Ten options whose value equals their index, with the label supplied as a function of that
    /// index.
    /// </summary>
    public static readonly IReadOnlyList<Option<int>> FingerOptions =
        Enumerable.Range(0, 10).Select(i => new Option<int>(i, () => FingerNames.Label(i))).ToList();

    /// <summary>
    /// The first entry is the default used for new employees and for unknown privileges.
    /// </summary>
    public static readonly IReadOnlyList<Option<UserPrivilege>> PrivilegeOptions = new[]
    {
        new Option<UserPrivilege>(UserPrivilege.User, "Usuario"), new Option<UserPrivilege>(UserPrivilege.Enroller, "Registrador"),
        new Option<UserPrivilege>(UserPrivilege.Manager, "Supervisor"), new Option<UserPrivilege>(UserPrivilege.Admin, "Administrador"),
    };
    public static readonly IReadOnlyList<Option<BiometricType>> TypeOptions = new Option<BiometricType>[]
    {
        new(BiometricType.Fingerprint, "Huella"), new(BiometricType.Face, "Rostro"), new(BiometricType.Palm, "Palma"),
    };
    /// <summary>Null = dejar que decida el reloj (según si el empleado tiene tarjeta y plantilla).</summary>
    public static readonly IReadOnlyList<Option<int?>> VerifyModeOptions = new Option<int?>[]
        { new(null, "Según el reloj") }
        .Concat(new[] { 1, 15, 25, 4, 3, 17, 18, 16, 9, 10, 26, 27, 6 }.Select(c => new Option<int?>(c, () => VerifyCodes.Name(c))))
        .ToList();

    /// <summary>
    /// Editable form fields; SaveCoreAsync validates and stores them, and OnSelectedChanged fills
    /// them from a row.
    /// </summary>
    [ObservableProperty] private string _newUserId = "";
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newCard = "";
    /// <summary>Contraseña del reloj (numérica de hasta 8 dígitos; sirve para identificar). Vacía: ninguna.</summary>
    [ObservableProperty] private string _newPassword = "";
    [ObservableProperty] private Option<UserPrivilege> _newPrivilege = PrivilegeOptions[0];
    [ObservableProperty] private Option<int?> _newVerifyMode = VerifyModeOptions[0];

    /// <summary>
    /// Copies the chosen row into the form and reloads its templates without awaiting; a null
    /// selection leaves the form as it is, which is why NewEmployee clears the fields itself.
    /// </summary>
    partial void OnSelectedChanged(EnrollEmployeeRow? value)
    {
        if (value is null) return;
        NewUserId = value.UserId;
        NewName = value.Name;
        NewCard = value.Card ?? "";
        NewPassword = value.Password ?? "";
        // A privilege or verify mode that matches no option falls back to the first option instead
        // of leaving the field null.
        NewPrivilege = PrivilegeOptions.FirstOrDefault(o => o.Value == value.Privilege) ?? PrivilegeOptions[0];
        NewVerifyMode = VerifyModeOptions.FirstOrDefault(o => o.Value == value.VerifyMode) ?? VerifyModeOptions[0];
        _ = LoadTemplatesAsync();
    }

    /// <summary>
    /// Example: typing "12a3456789" keeps the digits and the first eight, giving "12345678".
    /// </summary>
    partial void OnNewPasswordChanged(string value)
    {
        // El reloj solo acepta una contraseña numérica de hasta 8 dígitos: se filtra al escribir.
        var clean = new string((value ?? "").Where(c => c is >= '0' and <= '9').Take(8).ToArray());
        // Assigning the cleaned value calls this handler again; the second time clean equals
        // value, so the recursion stops after one round.
        if (clean != value) NewPassword = clean;
    }

    /// <summary>
    /// Shows the busy overlay with a message while work runs; ReadCardAsync changes WorkingText
    /// mid-way to tell the user what to do.
    /// </summary>
    private async Task WithSpinnerAsync(string text, Func<Task> work)
    {
        WorkingText = text;
        IsWorking = true;
        try
        {
            await work();
        }
        finally
        {
            IsWorking = false;
            WorkingText = "";
        }
    }

    /// <summary>
    /// Raised after employee data changes; commands await the returned task before finishing.
    /// </summary>
    public event Func<Task>? EmployeesChanged;

    public EnrollmentViewModel(IDbContextFactory<CyriLinDbContext> db, IDeviceConnector connector,
        EnrollmentAdapterRegistry adapters, StatusViewModel status)
    {
        _db = db;
        _connector = connector;
        _adapters = adapters;
        _status = status;
    }

    /// <summary>
    /// Reloads the active devices sorted by name, keeps the previously chosen capture device if it
    /// is still active, else takes the first, then refreshes the employee list.
    /// </summary>
    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var all = await ctx.Devices.AsNoTracking().Where(d => d.IsActive).OrderBy(d => d.Name).ToListAsync();
        var sel = CaptureDevice?.Value;
        DeviceOptions.Clear();
        foreach (var d in all) DeviceOptions.Add(new Option<int>(d.Id, $"{d.Name} ({d.Host})"));
        // With no active devices CaptureDevice becomes null, which turns StepDevice off.
        CaptureDevice = DeviceOptions.FirstOrDefault(o => o.Value == sel) ?? DeviceOptions.FirstOrDefault();
        await SearchAsync();
    }

    /// <summary>
    /// Rebuilds the grid from active employees, adding per-employee template information gathered
    /// in three queries.
    /// </summary>
    [RelayCommand]
    public Task SearchAsync() => _status.RunAsync(async () =>
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var empleados = await ctx.Employees.AsNoTracking().Where(e => e.IsActive).OrderBy(e => e.Name).ToListAsync();
        // Groups fingerprint templates by user to get how many each employee has; users with none
        // are absent from the dictionary.
        var huellas = await ctx.Set<CyriLin.Enrollment.Data.StoredTemplate>().AsNoTracking()
            .Where(t => t.Type == BiometricType.Fingerprint)
            .GroupBy(t => t.UserId)
            .Select(g => new { UserId = g.Key, N = g.Count(), Fmt = g.Max(t => t.Format!) })
            .ToDictionaryAsync(x => x.UserId!, x => (x.N, x.Fmt));
        // Face and palm only need presence, so these become sets of user codes.
        var caras = (await ctx.Set<CyriLin.Enrollment.Data.StoredTemplate>().AsNoTracking()
            .Where(t => t.Type == BiometricType.Face).Select(t => t.UserId!).Distinct().ToListAsync()).ToHashSet();
        var palmas = (await ctx.Set<CyriLin.Enrollment.Data.StoredTemplate>().AsNoTracking()
            .Where(t => t.Type == BiometricType.Palm).Select(t => t.UserId!).Distinct().ToListAsync()).ToHashSet();
        var f = Filter?.Trim();
        IEnumerable<Employee> q = empleados;
        // Case-insensitive substring match on code or name; an empty or blank filter keeps every
        // active employee.
        if (!string.IsNullOrEmpty(f))
            q = q.Where(e => e.UserId.Contains(f, StringComparison.OrdinalIgnoreCase) || e.Name.Contains(f, StringComparison.OrdinalIgnoreCase));
        // Clearing the list makes the grid drop its selection; the employee is selected again by code
        // so the callers' LoadTemplatesAsync and the next command still see them.
        var keep = Selected?.UserId;
        Employees.Clear();
        foreach (var e in q)
        {
            // Employees without fingerprints get a count of 0.
            var hInfo = huellas.TryGetValue(e.UserId, out var i) ? i : (0, (string?)null);
            // Palm presence is passed as 1 or 0 and face presence as a flag.
            Employees.Add(new EnrollEmployeeRow(e.UserId, e.Name, e.CardNumber, e.IsActive, hInfo.Item1, caras.Contains(e.UserId), e.Privilege, e.Password, "", palmas.Contains(e.UserId) ? 1 : 0, e.VerifyMode));
        }
        // Restoring the selection runs OnSelectedChanged and reloads templates; if the employee is
        // now filtered out, Selected becomes null.
        if (keep is not null) Selected = Employees.FirstOrDefault(e => e.UserId == keep);
    });

    /// <summary>
    /// Fills Templates for the selected employee; with no selection the list is left empty.
    /// </summary>
    private async Task LoadTemplatesAsync()
    {
        Templates.Clear();
        if (Selected is null) return;
        await using var ctx = await _db.CreateDbContextAsync();
        // All devices, including inactive ones, are mapped so a template captured on a
        // later-deactivated device still shows its source name.
        var devs = await ctx.Devices.AsNoTracking().ToDictionaryAsync(d => d.Id, d => d.Name);
        var stored = await ctx.Set<CyriLin.Enrollment.Data.StoredTemplate>().AsNoTracking()
            .Where(t => t.UserId == Selected.UserId).OrderBy(t => t.Type).ThenBy(t => t.Index).ToListAsync();
        // Two loads can overlap (the selection restored by SearchAsync, then the caller's own load):
        // the list is cleared again just before it is filled, so it never holds both.
        Templates.Clear();
        // Rows show "-" when there is no source device or it no longer exists, and a size of 0
        // when there is no data.
        foreach (var t in stored)
            Templates.Add(new TemplateRow(t.Type, t.Index,
                t.SourceDeviceId is int d && devs.TryGetValue(d, out var n) ? n : "-",
                t.UpdatedUtc.ToLocalTime(), t.Data?.Length ?? 0, t.Format));
        OnPropertyChanged(nameof(RegisteredFingers));
    }

    /// <summary>Diálogo con la plantilla ya extraída por el reloj (rápido, sin esperar a otro escaneo).</summary>
    public FingerDialogViewModel? CreateFingerDialog(TemplateRow row) =>
        Selected is null ? null : new FingerDialogViewModel(Selected.UserId, Selected.Name, row, Templates);

    /// <summary>
    /// Resets the form for typing a new employee; Selected is cleared first because its change
    /// handler ignores null.
    /// </summary>
    [RelayCommand]
    private Task NewEmployee()
    {
        Selected = null;
        NewUserId = NewName = NewCard = NewPassword = "";
        NewPrivilege = PrivilegeOptions[0];
        NewVerifyMode = VerifyModeOptions[0];
        Templates.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves the form only; SaveCoreAsync reports its own validation errors.
    /// </summary>
    [RelayCommand]
    private Task SaveEmployeeAsync() => _status.RunAsync(() => SaveCoreAsync());

    /// <summary>
    /// Saves the form, then pushes that employee to the devices with per-device progress.
    /// </summary>
    [RelayCommand]
    private Task SaveAndPushAsync() => _status.RunWithProgressAsync(L.T("Guardar y enviar a los relojes"), async o =>
    {
        o.Step(L.T("Guardando en la base…"));
        // A failed save shows its status message as the progress failure and sends nothing.
        if (!await SaveCoreAsync()) { o.Fail(_status.Message); return; }
        await using var ctx = await _db.CreateDbContextAsync();
        var svc = new EnrollmentService(ctx, _connector, _adapters) { DeviceProgress = o.ForDevices(L.T("Enviando a {0} ({1} de {2})…")) };
        // Selected is the row SaveCoreAsync selected after saving; a false return already stopped
        // the flow.
        var rep = await svc.PushUserAsync(Selected!.UserId);
        Show(L.F("Guardar y enviar: {0}", Selected.Name), rep);
        await o.FinishAsync(ReportSummary(rep));
        // The follow-up instructions appear only when every device succeeded and there was at
        // least one.
        if (rep.AllSucceeded && rep.Devices.Count > 0)
            _status.Info(L.F("{0} ya está en {1} reloj(es). En el reloj: Usuarios > buscar {2} > Editar > Huella o Rostro. Luego pulse \"Traer huellas de los relojes\".", Selected.Name, rep.Devices.Count, Selected.UserId));
        await SearchAsync();
    });

    /// <summary>
    /// Reads and validates an import file without writing anything, returning a preview to confirm.
    /// </summary>
    public async Task<ImportPreviewViewModel> PreviewImportAsync(Stream stream, string fileName)
    {
        var raw = EmployeeImport.Read(stream, fileName);
        await using var ctx = await _db.CreateDbContextAsync();
        // Existing codes let validation tell new employees from updates.
        var codes = (await ctx.Employees.AsNoTracking().Select(e => e.UserId).ToListAsync()).ToHashSet();
        var all = await ctx.Devices.AsNoTracking().OrderBy(d => d.Name).ToListAsync();
        // Names of all devices, inactive ones included, are used for validation, but only active
        // devices are offered as targets to push to.
        var devices = all.Where(d => d.IsActive).Select(d => (d.Id, d.Name, d.Host, d.Port));
        var groups = await ctx.DeviceGroups.AsNoTracking().Select(g => g.Name).ToListAsync();
        var labelMap = await CardRules.MapAsync(ctx);
        return new ImportPreviewViewModel(fileName,
            EmployeeImport.Validate(raw, codes, all.Select(d => d.Name), groups, labelMap), devices);
    }

    /// <summary>
    /// Stores the previewed rows, then optionally pushes just those employees to the devices chosen
    /// in the preview.
    /// </summary>
    public Task ApplyImportAsync(ImportPreviewViewModel preview) =>
        _status.RunWithProgressAsync(L.T("Importar empleados"), async o =>
        {
            o.Step(L.T("Guardando empleados…"));
            var fileName = Path.GetFileName(preview.FileName);
            var deviceIds = preview.SelectedDeviceIds;
            var sb = new StringBuilder();
            try
            {
                // The save context is disposed at the end of this block, before the push opens a
                // second one.
                await using (var ctx = await _db.CreateDbContextAsync())
                {
                    var (inserted, updated) = await EmployeeImport.ApplyAsync(ctx, preview.Rows);
                    sb.AppendLine(L.F("{0:HH:mm:ss} Importar {1}: {2} nuevo(s), {3} actualizado(s)", DateTime.Now, fileName, inserted, updated));
                    _status.Info(L.F("Guardados {0} empleado(s) de {1}.", inserted + updated, fileName));
                    o.Ok(L.F("Guardados {0} empleado(s) de {1}.", inserted + updated, fileName));
                    // The audit entry holds only the save line, since the push result is appended
                    // to sb afterwards.
                    await Audit.WriteAsync(ctx, "Import", sb.ToString().Trim());
                }
                if (deviceIds.Count > 0)
                {
                    var progress = new Progress<string>(o.SetDetail);
                    // Limits the push to the imported codes so other employees on those devices
                    // are not resent.
                    var ids = preview.Rows.Select(r => r.Code).ToList();
                    await using var ctx = await _db.CreateDbContextAsync();
                    var rep = await new SyncService(ctx, _connector, _adapters)
                        { DeviceProgress = o.ForDevices(L.T("Enviando a {0} ({1} de {2})…")) }
                        .PushToDevicesAsync(deviceIds, progress: progress, onlyUserIds: ids);
                    sb.AppendLine(L.F("Enviar a {0}:", string.Join(", ", preview.SelectedDeviceNames)) + Environment.NewLine + rep);
                    if (rep.AllSucceeded)
                        _status.Info(L.F("{0} empleado(s) guardados y enviados a {1} reloj(es). Ahora registre huella o tarjeta en el reloj y pulse \"Traer huellas de los relojes\".", ids.Count, rep.Devices.Count));
                    else
                        _status.Error(L.F("Empleados guardados, pero {0} reloj(es) fallaron. Vea \"Resultado por reloj\" y use \"Sincronizar todos los relojes\" cuando respondan.", rep.Devices.Count(d => !d.Success)));
                }
            }
            catch (Exception ex)
            {
                // The error goes into the log, then the exception continues to the progress
                // runner.
                sb.AppendLine($"ERROR {ex.GetBaseException().Message}");
                throw;
            }
            finally
            {
                // Runs on success and failure alike: the log is prepended to Report and the list
                // and subscribers are refreshed even when the import or push failed part-way.
                Report = sb + Environment.NewLine + Report;
                await SearchAsync();
                if (EmployeesChanged is not null) await EmployeesChanged();
            }
            // Reached only when nothing was thrown.
            await o.FinishAsync(o.HasErrors ? L.T("Terminó con errores.") : L.T("Importación completa."));
        });

    /// <summary>
    /// Reads users and templates from all devices into the app, then refreshes the list, the
    /// selected employee's templates and subscribers.
    /// </summary>
    [RelayCommand]
    private Task PullAsync() => _status.RunWithProgressAsync(L.T("Traer huellas de los relojes"), async o =>
    {
        o.Step(L.T("Trayendo usuarios y huellas de los relojes..."));
        await using var ctx = await _db.CreateDbContextAsync();
        var svc = new SyncService(ctx, _connector, _adapters) { DeviceProgress = o.ForDevices(L.T("Trayendo de {0} ({1} de {2})…")) };
        var rep = await svc.PullUsersAndTemplatesAsync();
        Show(L.T("Traer huellas de los relojes"), rep);
        o.Step(L.T("Actualizando la consulta…"));
        await SearchAsync();
        await LoadTemplatesAsync();
        if (EmployeesChanged is not null) await EmployeesChanged();
        await o.FinishAsync(ReportSummary(rep));
    });

    /// <summary>
    /// Example: three device entries with two successes read "2 operación(es) correctas, 1 con
    /// error."; no entries at all reads as no active devices.
    /// </summary>
    private static string ReportSummary(OperationReport rep) => rep.Devices.Count == 0
        ? L.T("No hay relojes activos.")
        : L.F("{0} operación(es) correctas, {1} con error.", rep.Devices.Count(d => d.Success), rep.Devices.Count(d => !d.Success));

    /// <summary>
    /// Confirmation dialog supplied by the view: title, message and button text, returning whether
    /// the user accepted.
    /// </summary>
    public Func<string, string, string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>
    /// When no dialog is attached the answer is treated as yes, so destructive commands proceed
    /// without asking.
    /// </summary>
    private Task<bool> AskAsync(string title, string message, string ok) =>
        ConfirmAsync?.Invoke(title, message, ok) ?? Task.FromResult(true);

    /// <summary>
    /// Validates the form, inserts or updates the employee, and returns true only if the saved
    /// employee is visible in the refreshed list.
    /// </summary>
    private async Task<bool> SaveCoreAsync()
    {
        var id = NewUserId.Trim();
        // The code is trimmed first and must be 1 to 24 characters.
        if (id.Length is 0 or > 24) { _status.Error(L.T("El código es obligatorio (máximo 24 caracteres).")); return false; }
        if (string.IsNullOrWhiteSpace(NewName)) { _status.Error(L.T("El nombre es obligatorio.")); return false; }
        var pwd = NewPassword.Trim();
        // Password is checked again here because it may be set without going through the typing
        // filter; empty is allowed and means none.
        if (pwd.Length > 8 || !pwd.All(c => c is >= '0' and <= '9'))
        { _status.Error(L.T("La contraseña del reloj debe ser numérica, de hasta 8 dígitos.")); return false; }
        var card = NewCard.Trim();
        var cardError = CardRules.FormatError(card);
        if (cardError is not null) { _status.Error(cardError); return false; }
        await using var ctx = await _db.CreateDbContextAsync();
        if (card.Length > 0)
        {
            // The current code is passed so the employee's own card does not count as a duplicate.
            var owner = await CardRules.FindOwnerAsync(ctx, card, id);
            if (owner is not null)
            {
                _status.Error(L.F("La tarjeta {0} ya es de {1} — {2}. Cada tarjeta debe ser de una sola persona.", card, owner.UserId, owner.Name));
                return false;
            }
        }

        var e = await ctx.Employees.FirstOrDefaultAsync(x => x.UserId == id);
        // Upsert by code: a missing employee is added with the trimmed code as key.
        if (e is null) ctx.Employees.Add(e = new Employee { UserId = id });
        e.Name = NewName.Trim();
        // Empty card and password are stored as null rather than empty strings.
        e.CardNumber = card.Length == 0 ? null : card;
        e.Password = pwd.Length == 0 ? null : pwd;
        e.Privilege = NewPrivilege.Value;
        e.VerifyMode = NewVerifyMode.Value;
        // Saving always marks the employee active, which also reactivates one that was unenrolled.
        e.IsActive = true;
        e.UpdatedUtc = DateTime.UtcNow;
        await ctx.SaveChangesAsync();
        _status.Info(L.F("Empleado {0} guardado. Use \"Enviar a todos los relojes\" o \"Enrolar en reloj\".", id));
        await Audit.WriteAsync(ctx, "EmployeeSave", L.F("Empleado {0} guardado. Use \"Enviar a todos los relojes\" o \"Enrolar en reloj\".", id), id);
        await SearchAsync();
        // Reselects the saved row; if the filter hides it, for example filter "ana" while saving
        // "Luis", Selected becomes null and the method returns false.
        Selected = Employees.FirstOrDefault(e => e.UserId == id);
        if (EmployeesChanged is not null) await EmployeesChanged();
        return Selected is not null;
    }

    /// <summary>
    /// Starts a capture on the chosen device and waits for the employee to give the sample there.
    /// </summary>
    [RelayCommand]
    private Task EnrollAsync() => _status.RunAsync(async () =>
    {
        if (Selected is null || CaptureDevice is null) { _status.Error(L.T("Elija un empleado y el reloj donde capturar.")); return; }
        // The capture gives up after three minutes unless CancelEnroll stops it sooner.
        _enrollCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // Progress text looks like "message (2/3)" for the second of three samples; the Progress
        // object raises its callback on the context that created it.
        var progress = new Progress<EnrollProgress>(p => EnrollMessage = $"{p.Message} ({p.Sample}/{p.SamplesRequired})");
        EnrollMessage = CaptureType.Value switch
        {
            BiometricType.Face => L.T("Mire a la cámara del reloj..."),
            BiometricType.Palm => L.T("Coloque la palma frente al lector del reloj..."),
            _ => L.T("Coloque el dedo en el lector del reloj..."),
        };
        await using var ctx = await _db.CreateDbContextAsync();
        var svc = new EnrollmentService(ctx, _connector, _adapters);
        // Only fingerprints use the chosen finger index; face and palm always use index 0.
        var res = await svc.EnrollOnDeviceAsync(Selected.UserId, CaptureDevice.Value, CaptureType.Value,
            CaptureType.Value == BiometricType.Fingerprint ? Finger!.Value : 0, progress, Propagate, _enrollCts.Token);
        EnrollMessage = res.Message;
        if (res.Success) _status.Info($"{Selected.Name}: {res.Message}");
        else _status.Error($"{Selected.Name}: {res.Message}");
        await SearchAsync();
        await LoadTemplatesAsync();
    });

    /// <summary>
    /// Does nothing if no enrollment has been started.
    /// </summary>
    [RelayCommand] private void CancelEnroll() => _enrollCts?.Cancel();

    /// <summary>
    /// Selected is read inside the work, which RunReportAsync runs only after checking Selected.
    /// </summary>
    [RelayCommand]
    private Task PushAsync() => RunReportAsync(L.T("Enviar a relojes"), svc => svc.PushUserAsync(Selected!.UserId));

    /// <summary>Lee la tarjeta pasándola por el lector del reloj que va a capturar al empleado.
    /// Cada tarjeta pertenece a una sola persona: si ya la tiene otro, se avisa en vez
    /// de guardar duplicados.</summary>
    [RelayCommand]
    private Task ReadCardAsync() => WithSpinnerAsync(L.T("Leyendo tarjeta…"), () => _status.RunAsync(async () =>
    {
        // The card is read on the capture device, so one must be chosen first.
        if (CaptureDevice is null) { _status.Error(L.T("Elija abajo, en \"Enrolar en el reloj\", el reloj donde van a pasar la tarjeta.")); return; }
        await using var ctx = await _db.CreateDbContextAsync();
        var dev = await ctx.Devices.AsNoTracking().FirstAsync(d => d.Id == CaptureDevice.Value);
        await using var conn = await _connector.ConnectAsync(dev);
        // Only connections that implement ICardReader can read cards; the message differs for PUSH
        // devices, where the card is registered on the device itself.
        if (conn is not ICardReader reader)
        {
            _status.Error(dev.IsPush
                ? L.F("El reloj PUSH {0} no permite leer la tarjeta desde la app: regístrela en el reloj (Usuarios > Tarjeta) y el número llega solo a la app; o escríbalo aquí.", dev.Name)
                : L.F("El reloj {0} no permite leer tarjetas desde la app. Escriba el número.", dev.Name));
            return;
        }
        WorkingText = L.F("Pase la tarjeta por el reloj {0} (tiene 30 segundos)…", dev.Name);
        string card;
        // Waits up to 30 seconds for a card swipe; a timeout is reported and leaves NewCard
        // unchanged.
        try { card = await reader.ReadCardAsync(TimeSpan.FromSeconds(30)); }
        catch (TimeoutException) { _status.Error(L.T("No pasaron ninguna tarjeta por el reloj.")); return; }
        // The card is put in the form even if it belongs to someone else; SaveCoreAsync repeats
        // the ownership check and refuses to save it.
        NewCard = card;
        var owner = await CardRules.FindOwnerAsync(ctx, card, NewUserId.Trim());
        if (owner is not null)
            _status.Error(L.F("Tarjeta {0} leída, pero ya es de {1} — {2}. No se puede repetir.", card, owner.UserId, owner.Name));
        else _status.Info(L.F("Tarjeta {0} leída. Pulse Guardar para asignarla.", card));
    }));

    /// <summary>
    /// Stores a face photo as a face template at index 0 and sends it only to active PUSH-protocol
    /// devices.
    /// </summary>
    public Task SaveFacePhotoAsync(byte[] jpeg) => WithSpinnerAsync(L.T("Enviando foto del rostro…"), () => _status.RunAsync(async () =>
    {
        if (Selected is null) return;
        var userId = Selected.UserId;
        await using var ctx = await _db.CreateDbContextAsync();
        var svc = new EnrollmentService(ctx, _connector, _adapters);
        await svc.SaveTemplateAsync(new BiometricTemplate(userId, BiometricType.Face, 0, "zkteco/biophoto", jpeg, false), null);
        var pushIds = await ctx.Devices.Where(d => d.IsActive && d.Protocol == DeviceProtocol.Push).Select(d => d.Id).ToListAsync();
        // With no active PUSH device the photo stays in the app only.
        if (pushIds.Count == 0)
            _status.Info(L.T("Foto guardada en la app. No hay relojes PUSH activos: se enviará cuando apruebe uno compatible."));
        else
        {
            var rep = await svc.PushUserAsync(userId, pushIds);
            Show(L.F("Rostro desde foto: {0}", Selected.Name), rep);
        }
        await SearchAsync();
        await LoadTemplatesAsync();
    }));

    /// <summary>
    /// Builds the USB capture dialog for the selected employee and current finger; null when no
    /// employee is selected.
    /// </summary>
    public UsbEnrollViewModel? CreateUsbEnroll(Func<IFingerprintScanner> scannerFactory)
    {
        var emp = Selected;
        return emp is null
            ? null
            : new UsbEnrollViewModel(emp.UserId, emp.Name, Finger!.Value, Finger.ToString(), scannerFactory, SaveUsbFingerAsync);
    }

    /// <summary>
    /// Callback from the USB dialog: saves the captured finger and returns the text the dialog
    /// shows.
    /// </summary>
    private async Task<string> SaveUsbFingerAsync(BiometricTemplate t)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var rep = await new EnrollmentService(ctx, _connector, _adapters).SaveCapturedFingerAsync(t, Propagate);
        // Report and list updates are marshalled to the UI thread because they touch bound
        // collections and properties.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (rep is not null) Show(L.T("Huella con lector USB"), rep);
            await SearchAsync();
            await LoadTemplatesAsync();
        });
        // A null report means the finger was only saved in the app; otherwise the text gives the
        // device count or the number that failed.
        return rep is null
            ? L.T("Huella guardada en la app.")
            : rep.AllSucceeded
                ? L.F("Huella guardada y enviada a {0} reloj(es).", rep.Devices.Count)
                : L.F("Huella guardada; {0} reloj(es) no respondieron (vea el resultado por reloj).", rep.Devices.Count(d => !d.Success));
    }

    /// <summary>
    /// Removes the employee from the given devices only; it neither refreshes the screen nor writes
    /// to Report, leaving that to the caller.
    /// </summary>
    public async Task<OperationReport> RemoveFromDevicesAsync(string userId, IReadOnlyList<int> deviceIds)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        return await new EnrollmentService(ctx, _connector, _adapters).UnenrollAsync(userId, deviceIds, false, false);
    }

    [RelayCommand]
    private async Task UnenrollAsync()
    {
        if (Selected is null) { _status.Error(L.T("Elija un empleado.")); return; }
        // Code and name are captured before the dialog is awaited, since the selection can change
        // while it is open.
        var userId = Selected.UserId; var name = Selected.Name;
        if (!await AskAsync(L.T("Desenrolar de todos los relojes"),
                L.F("¿Borrar a {0} ({1}) de {2} reloj(es)?\n\nEn la app queda inactivo (con sus huellas) y se puede reactivar.", name, userId, DeviceOptions.Count), L.T("Desenrolar")))
            return;
        // Removes the employee from every device; the prompt says the app keeps them inactive with
        // their templates.
        await WithSpinnerAsync(L.F("Borrando a {0} de los relojes…", name), () => RunReportAsync(L.T("Desenrolar"),
            svc => svc.UnenrollAsync(userId)));
    }

    /// <summary>
    /// Deletes the employee from the devices and the app after confirmation.
    /// </summary>
    [RelayCommand]
    private async Task DeleteEmployeeAsync()
    {
        if (Selected is null) { _status.Error(L.T("Elija un empleado.")); return; }
        var userId = Selected.UserId; var name = Selected.Name;
        if (!await AskAsync(L.T("Eliminar empleado"),
                L.F("¿Eliminar a {0} ({1}) de {2} reloj(es) y de la app?\n\nSe borran también sus huellas y rostro. Las marcas de asistencia se conservan.", name, userId, DeviceOptions.Count), L.T("Eliminar")))
            return;
        await WithSpinnerAsync(L.F("Borrando a {0}…", name), () => _status.RunAsync(async () =>
        {
            _status.Info(L.F("Eliminando a {0} de los relojes y de la app...", name));
            try
            {
                await using var ctx = await _db.CreateDbContextAsync();
                var rep = await new EnrollmentService(ctx, _connector, _adapters).DeleteEmployeeAsync(userId);
                Show(L.F("Eliminar empleado: {0}", name), rep);
                // The form is cleared only when every device succeeded and there was at least one;
                // with no devices Show already reports an error and the employee stays selected.
                if (rep.AllSucceeded && rep.Devices.Count > 0)
                {
                    _status.Info(L.F("{0} ({1}) eliminado de {2} reloj(es) y de la app.", name, userId, rep.Devices.Count));
                    await NewEmployee();
                }
                else if (!rep.AllSucceeded)
                {
                    _status.Error(L.F("{0} no se eliminó de la app porque algún reloj falló. Revise el detalle y vuelva a intentarlo.", name));
                }
            }
            catch (Exception ex)
            {
                // The error is logged to Report and rethrown, which skips the refresh below.
                Report = L.F("{0:HH:mm:ss} Eliminar empleado: {1}", DateTime.Now, name) + $"{Environment.NewLine}ERROR {ex.GetBaseException().Message}{Environment.NewLine}{Environment.NewLine}{Report}";
                throw;
            }
            await SearchAsync();
            if (EmployeesChanged is not null) await EmployeesChanged();
        }));
    }

    /// <summary>
    /// Deletes the template of the currently chosen finger only; the finger label is read when the
    /// command starts.
    /// </summary>
    [RelayCommand] private Task DeleteFingerAsync() =>
        WithSpinnerAsync(L.F("Borrando huella {0}…", Finger!.Text), () => RunReportAsync(L.F("Borrar huella {0}", Finger!.Text),
            svc => svc.DeleteTemplatesAsync(Selected!.UserId, BiometricType.Fingerprint, Finger!.Value)));

    [RelayCommand]
    private async Task DeleteAllFingersAsync()
    {
        if (Selected is null) { _status.Error(L.T("Elija un empleado.")); return; }
        var id = Selected.UserId; var name = Selected.Name;
        if (!await AskAsync(L.T("Borrar todas las huellas"), L.F("¿Borrar TODAS las huellas de {0} ({1}) en los relojes y en la app?", name, id), L.T("Borrar huellas")))
            return;
        // Calls without an index, covering every fingerprint of the employee.
        await WithSpinnerAsync(L.T("Borrando todas las huellas…"), () => RunReportAsync(L.T("Borrar huellas"),
            svc => svc.DeleteTemplatesAsync(id, BiometricType.Fingerprint)));
    }

    [RelayCommand] private Task DeletePalmAsync() =>
        WithSpinnerAsync(L.T("Borrando palma…"), () => RunReportAsync(L.T("Borrar palma"),
            svc => svc.DeleteTemplatesAsync(Selected!.UserId, BiometricType.Palm)));

    [RelayCommand] private Task DeleteFaceAsync() =>
        WithSpinnerAsync(L.T("Borrando rostro…"), () => RunReportAsync(L.T("Borrar rostro"),
            svc => svc.DeleteTemplatesAsync(Selected!.UserId, BiometricType.Face)));

    /// <summary>
    /// Pulls from all devices first, then pushes to all of them, with the same service and the
    /// progress text switched between phases.
    /// </summary>
    [RelayCommand]
    private Task SyncAllAsync() => _status.RunWithProgressAsync(L.T("Sincronizar todos los relojes"), async o =>
    {
        o.Step(L.T("Sincronizando usuarios y huellas entre todos los relojes..."));
        await using var ctx = await _db.CreateDbContextAsync();
        var svc = new SyncService(ctx, _connector, _adapters) { DeviceProgress = o.ForDevices(L.T("Trayendo de {0} ({1} de {2})…")) };
        var pull = await svc.PullUsersAndTemplatesAsync();
        svc.DeviceProgress = o.ForDevices(L.T("Enviando a {0} ({1} de {2})…"));
        var push = await svc.PushToDevicesAsync(progress: new Progress<string>(o.SetDetail));
        // The combined report lists each device once per phase, so two devices give four entries
        // in the summary.
        var rep = new OperationReport([.. pull.Devices, .. push.Devices]);
        Show(L.T("Sincronizar relojes"), rep);
        o.Step(L.T("Actualizando la consulta…"));
        await SearchAsync();
        await LoadTemplatesAsync();
        if (EmployeesChanged is not null) await EmployeesChanged();
        await o.FinishAsync(ReportSummary(rep));
    });

    /// <summary>
    /// Shared pattern for per-employee device commands: checks the selection, runs the work with a
    /// fresh service, logs the report and refreshes the list, templates and subscribers.
    /// </summary>
    private Task RunReportAsync(string title, Func<EnrollmentService, Task<OperationReport>> work) =>
        _status.RunAsync(async () =>
        {
            if (Selected is null) { _status.Error(L.T("Elija un empleado.")); return; }
            _status.Info($"{title}: {Selected.Name}...");
            await using var ctx = await _db.CreateDbContextAsync();
            var svc = new EnrollmentService(ctx, _connector, _adapters);
            var rep = await work(svc);
            Show($"{title}: {Selected.Name}", rep);
            await SearchAsync();
            await LoadTemplatesAsync();
            if (EmployeesChanged is not null) await EmployeesChanged();
        });

    /// <summary>
    /// Prepends a timestamped report to Report and sets the status from it.
    /// </summary>
    private void Show(string title, OperationReport rep)
    {
        Report = $"{DateTime.Now:HH:mm:ss} {title}{Environment.NewLine}{rep}{Environment.NewLine}{Environment.NewLine}{Report}";
        // Example: three devices with one failure shows "título: 1 reloj(es) con error. Vea el
        // detalle."; zero devices is reported as an error too.
        if (rep.Devices.Count == 0) _status.Error(L.F("{0}: no hay relojes activos.", title));
        else if (rep.AllSucceeded) _status.Info(L.F("{0}: listo en {1} reloj(es).", title, rep.Devices.Count));
        else _status.Error(L.F("{0}: {1} reloj(es) con error. Vea el detalle.", title, rep.Devices.Count(d => !d.Success)));
    }
}
