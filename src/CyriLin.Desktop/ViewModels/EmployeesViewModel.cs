/*
 * Backs an employee list read from the local database. Changing the text filter (debounced) or the
 * department filter reruns SearchAsync, which rebuilds Rows with devices, group assignments, last
 * attendance and a biometric summary. LoadOptionsAsync fills the filter and bulk-assign combos; a
 * null Id means "all" or "no change", and -1 means "none" or "remove". The page passes the grid
 * selection in through SetSelection, and AssignAsync and CreateMobileAccessAsync act on that
 * snapshot through the shared StatusViewModel. Every database operation opens its own context from
 * the factory.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Security;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Data;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Listado de empleados de BD local.</summary>
public partial class EmployeesViewModel : ObservableObject
{
    /// <summary>
    /// Shared sentinels with a null Id. In SearchAsync a null Id applies no department filter, and
    /// in AssignAsync it leaves the field untouched.
    /// </summary>
    public static readonly IdOption AllDepartments = new(null, "(Todos los departamentos)");
    public static readonly IdOption KeepAsIs = new(null, "(Sin cambio)");

    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;

    [ObservableProperty] private string _filter = "";
    /// <summary>
    /// Created on the first filter change with the value 350, then reused, so that rapid typing
    /// leads to one search.
    /// </summary>
    private Debouncer? _typing;

    // Filtro de departamento.
    [ObservableProperty] private IdOption? _departmentFilter = AllDepartments;
    // Asignación masiva.
    [ObservableProperty] private IdOption? _assignDepartment = KeepAsIs;
    [ObservableProperty] private IdOption? _assignPosition = KeepAsIs;

    /// <summary>
    /// Set only through SetSelection, so HasSelection and SelectionText are raised together with
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectionText), nameof(HasSelection))]
    private int _selectedCount;

    [ObservableProperty] private string _summary = "";

    public EmployeesViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status)
    {
        _db = db;
        _status = status;
        Rows = new ObservableCollection<EmployeeRow>();
        DepartmentFilterOptions = new ObservableCollection<IdOption> { AllDepartments };
        DepartmentOptions = new ObservableCollection<IdOption> { KeepAsIs };
        PositionOptions = new ObservableCollection<IdOption> { KeepAsIs };
        // Starts empty so the commands can test Count without a null check.
        SelectedRows = Array.Empty<EmployeeRow>();
    }

    public ObservableCollection<EmployeeRow> Rows { get; }
    public ObservableCollection<IdOption> DepartmentFilterOptions { get; }
    public ObservableCollection<IdOption> DepartmentOptions { get; }
    public ObservableCollection<IdOption> PositionOptions { get; }

    public IReadOnlyList<EmployeeRow> SelectedRows { get; private set; }

    /// <summary>
    /// Takes a list copy of the sequence and updates the count in the same call, keeping
    /// SelectedRows and SelectedCount in step.
    /// </summary>
    public void SetSelection(IEnumerable<EmployeeRow> rows)
    {
        SelectedRows = rows.ToList();
        SelectedCount = SelectedRows.Count;
    }

    public bool HasSelection => SelectedCount > 0;
    public string SelectionText => L.F("{0} seleccionado(s)", SelectedCount);

    /// <summary>Contraseña inicial de acceso móvil (usuario = código del empleado).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordError), nameof(HasPasswordError))]
    private string _mobilePassword = "";

    /// <summary>Política de contraseñas: el motivo para rechazar, o null si es válida.</summary>
    public string? PasswordError =>
        string.IsNullOrEmpty(MobilePassword) ? null : PasswordHasher.Weakness(MobilePassword);
    /// <summary>
    /// An empty password reports no error, so the field starts without a warning.
    /// CreateMobileAccessAsync calls Weakness directly, without this empty-value exemption.
    /// </summary>
    public bool HasPasswordError => PasswordError != null;

    /// <summary>Pide confirmación (la página lo conecta a un diálogo).</summary>
    public Func<string, string, string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>
    /// Runs in order: check the selection, check the password, ask for confirmation, then create
    /// the accounts with the selected user codes. It stops at the first check that fails.
    /// </summary>
    [RelayCommand]
    private Task CreateMobileAccessAsync() => _status.RunAsync(async () =>
    {
        if (SelectedRows.Count == 0)
        {
            _status.Error(L.T("Seleccione uno o más empleados en la lista."));
            return;
        }
        var weak = PasswordHasher.Weakness(MobilePassword);
        if (weak != null)
        {
            _status.Error(weak);
            return;
        }
        // When the page has not set ConfirmAsync, creation goes ahead without asking.
        if (ConfirmAsync is { } confirm &&
            !await confirm(L.T("Crear acceso móvil"),
                L.F("Se creará el acceso a la app móvil para {0} empleado(s): usuario = su código, con la contraseña inicial escrita. Deberán cambiarla al entrar. ¿Continuar?", SelectedRows.Count),
                L.T("Crear acceso")))
            return;

        await using var ctx = await _db.CreateDbContextAsync();
        var result = await AppAccounts.CreateEmployeeAccessAsync(
            ctx, SelectedRows.Select(x => x.UserId), MobilePassword);

        // Cleared only after the accounts call returns, so a failed check earlier keeps the typed
        // password.
        MobilePassword = "";
        var msg = L.F("Acceso móvil creado para {0} empleado(s).", result.Created);
        // At most the first 10 skipped entries appear in the message.
        if (result.Skipped.Count > 0)
            msg += " " + L.F("Omitidos: {0}.", string.Join("; ", result.Skipped.Take(10)));
        // Reported as an error only when nothing was created. For example, 0 created and 3 skipped
        // is an error, while 2 created and 1 skipped is info.
        if (result.Created == 0 && result.Skipped.Count > 0)
            _status.Error(msg);
        else
            _status.Info(msg);
    });

    // ── Datos para los combos (filtro + asignación) ─────────────────────────
    public async Task LoadOptionsAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var departments = await ctx.Departments.AsNoTracking().OrderBy(d => d.Name)
            .Select(d => new { d.Id, d.Name, d.IsActive }).ToListAsync();
        var positions = await ctx.Positions.AsNoTracking().OrderBy(p => p.Name)
            .Select(p => new { p.Id, p.Name, p.IsActive }).ToListAsync();

        // -1 means "remove". AssignAsync turns it into a null foreign key.
        var clearDep = new IdOption(-1, L.T("(Quitar departamento)"));
        var clearPos = new IdOption(-1, L.T("(Quitar cargo)"));

        // Filtro de departamento.
        var filterId = DepartmentFilter?.Id;
        // The previous Id is read before clearing, so the same entry can be picked again by Id
        // once the list is rebuilt.
        DepartmentFilterOptions.Clear();
        DepartmentFilterOptions.Add(AllDepartments);
        DepartmentFilterOptions.Add(new IdOption(-1, L.T("(Sin departamento)")));
        // Inactive departments stay in the filter list, but the assign lists below take only
        // active ones.
        foreach (var d in departments) DepartmentFilterOptions.Add(new IdOption(d.Id, d.Name));
        // Stops OnDepartmentFilterChanged from starting a search while the selection is restored.
        // If the old Id is gone, the filter falls back to AllDepartments.
        _suppressSearch = true;
        DepartmentFilter = DepartmentFilterOptions.FirstOrDefault(o => o.Id == filterId) ?? AllDepartments;
        _suppressSearch = false;

        DepartmentOptions.Clear();
        DepartmentOptions.Add(KeepAsIs);
        DepartmentOptions.Add(clearDep);
        foreach (var d in departments.Where(d => d.IsActive))
            DepartmentOptions.Add(new IdOption(d.Id, d.Name));
        // The assign combos go back to "no change" after every reload.
        AssignDepartment = KeepAsIs;

        PositionOptions.Clear();
        PositionOptions.Add(KeepAsIs);
        PositionOptions.Add(clearPos);
        foreach (var p in positions.Where(p => p.IsActive))
            PositionOptions.Add(new IdOption(p.Id, p.Name));
        AssignPosition = KeepAsIs;
    }

    private bool _suppressSearch;

    /// <summary>
    /// Each change restarts the debouncer, and the search Task is not awaited.
    /// </summary>
    partial void OnFilterChanged(string value) =>
        (_typing ??= new Debouncer(() => SearchAsync(), 350)).Trigger();

    partial void OnDepartmentFilterChanged(IdOption? value)
    {
        // A department choice searches at once instead of being debounced.
        if (!_suppressSearch) SearchAsync();
    }

    [RelayCommand]
    public Task SearchAsync() => _status.RunAsync(async () =>
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var q = ctx.Employees.AsNoTracking();

        // A filter that is empty after trimming adds no text condition. Otherwise the text is
        // matched inside either the code or the name.
        var f = Filter.Trim();
        if (f.Length > 0)
            q = q.Where(e => e.UserId.Contains(f) || e.Name.Contains(f));

        // Filtro de departamento (-1 = sin departamento asignado; null = todos).
        var depId = DepartmentFilter?.Id;
        // -1 selects employees with no department. Any other Id matches that department exactly.
        if (depId != null)
            q = depId == -1 ? q.Where(e => e.DepartmentId == null) : q.Where(e => e.DepartmentId == depId);

        // Rows are ordered by name and capped at 5000. Last is the newest attendance timestamp, or
        // null when the employee has none.
        var data = await q.OrderBy(e => e.Name)
            .Select(e => new
            {
                e.UserId,
                e.Name,
                e.CardNumber,
                Devices = e.Devices.Select(d => d.Device.Name).ToList(),
                Last = ctx.AttendanceLogs.Where(a => a.UserId == e.UserId).Max(a => (DateTime?)a.Timestamp),
                Department = e.Department != null ? e.Department.Name : null,
                Position = e.Position != null ? e.Position.Name : null
            })
            .Take(5000)
            .ToListAsync();

        // Grupos (o dispositivos sueltos) asignados a cada empleado.
        var assigned = await ctx.EmployeeDevices.AsNoTracking()
            .Select(x => new
            {
                x.EmployeeId,
                Name = x.Group != null ? "[" + x.Group.Name + "]" : x.Device.Name
            })
            .ToListAsync();
        // Keyed by EmployeeId but read below with the row's UserId. Group names come in brackets
        // and every employee's names are sorted before joining. This query reads every assignment,
        // whatever the filter.
        var groups = assigned.GroupBy(x => x.EmployeeId)
            .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Name).Order()));

        // Biometría registrada por usuario y tipo (sin contar la foto de usuario).
        var templates = await ctx.Set<StoredTemplate>().AsNoTracking()
            .Where(x => x.Format != "zkteco/userpic")
            .GroupBy(x => new { x.UserId, x.Type })
            .Select(g => new { g.Key.UserId, g.Key.Type, N = g.Count() })
            .ToListAsync();
        // A user with no templates gets an empty group from the lookup, so BioSummary returns an
        // empty string.
        var bio = templates.ToLookup(x => x.UserId);

        string BioSummary(string id)
        {
            // Keys are unique because the query already grouped by user and type.
            var counts = bio[id].ToDictionary(x => x.Type, x => x.N);
            int Count(BiometricType t) => counts.TryGetValue(t, out var n) ? n : 0;

            var fingers = Count(BiometricType.Fingerprint);
            // Fingerprints show a count, while face and palm only show that they exist. For
            // example, two fingerprint templates plus one face template yield the fingerprint text
            // and "rostro" joined by " + ".
            var parts = new string?[]
            {
                fingers > 0 ? L.F("{0} huella(s)", fingers) : null,
                Count(BiometricType.Face) > 0 ? L.T("rostro") : null,
                Count(BiometricType.Palm) > 0 ? L.T("palma") : null
            };
            return string.Join(" + ", parts.OfType<string>());
        }

        Rows.Clear();
        foreach (var d in data)
        {
            Rows.Add(new EmployeeRow(
                d.UserId, d.Name, d.CardNumber,
                string.Join(", ", d.Devices),
                d.Last, d.Department, d.Position,
                groups.GetValueOrDefault(d.UserId),
                BioSummary(d.UserId)));
        }
        // Cleared because the old row objects were replaced and no longer belong to Rows.
        SetSelection(Array.Empty<EmployeeRow>());
        Summary = L.F("{0:N0} empleado(s)", Rows.Count);
    });

    // ── Asignación masiva ──────────────────────────────────────────────────
    [RelayCommand]
    private Task AssignAsync() => _status.RunAsync(async () =>
    {
        if (SelectedRows.Count == 0)
        {
            _status.Error(L.T("Seleccione uno o más empleados en la lista."));
            return;
        }
        // Stops when both combos are on "no change" or unset, since there would be nothing to
        // write.
        if (AssignDepartment?.Id is null && AssignPosition?.Id is null)
        {
            _status.Error(L.T("Elija el departamento o el cargo a asignar."));
            return;
        }

        var ids = SelectedRows.Select(r => r.UserId).ToList();
        await using var ctx = await _db.CreateDbContextAsync();
        // The entities are tracked so SaveChangesAsync writes them. Selected codes that are
        // missing from the database are skipped, so the reported count can be smaller than the
        // selection.
        var emps = await ctx.Employees.Where(e => ids.Contains(e.UserId)).ToListAsync();
        var now = DateTime.UtcNow;
        foreach (var e in emps)
        {
            // -1 = "Quitar" → null; null (Sin cambio) → no se toca.
            if (AssignDepartment?.Id is { } dId) e.DepartmentId = dId == -1 ? null : dId;
            if (AssignPosition?.Id is { } pId) e.PositionId = pId == -1 ? null : pId;
            // Every changed employee gets the same timestamp from one save.
            e.UpdatedUtc = now;
        }
        await ctx.SaveChangesAsync();

        // Refreshed before the message is set, so the list shows the new department and position
        // values.
        await SearchAsync();
        _status.Info(L.F("Departamento/cargo actualizado en {0} empleado(s).", emps.Count));
        // Bitácora de lo aplicado.
        await Audit.WriteAsync(_db, "EmployeeAssign", _status.Message);
        // Listeners are awaited one after another only after the save, the refresh and the audit.
        if (EmployeesChanged is { } changed) await changed();
    });

    /// <summary>Tras guardar/borrar al empleado: refrescar y avisar al resumen.</summary>
    public async Task AfterEditAsync(string userId, string message)
    {
        // Same refresh, message and notification sequence as the end of AssignAsync.
        await SearchAsync();
        _status.Info(message);
        if (EmployeesChanged is { } changed) await changed();
    }

    /// <summary>Se dispara cuando cambian los empleados (p. ej. tras asignar).</summary>
    public event Func<Task>? EmployeesChanged;
}
