/*
 * Loads employees, departments, shifts, rotations and schedule assignments, each operation on its
 * own short-lived DbContext, and keeps the full assignment list in memory so filtering rebuilds
 * the bound collections without a query. Selecting a row reads that assignment again from the
 * database into the edit fields. Saving validates, writes, reloads everything and reselects the
 * saved row; deleting asks for confirmation first. The preview resolves the selected employee's
 * next 14 days, and a generation counter lets only the newest request fill it. LoadAsync must run
 * first, because the lookup lists and the shift details come from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Localization;
using CyriLin.Core.Entities;
using CyriLin.Data;
using CyriLin.Data.Schedules;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Asignaciones de horario: a empleado o a departamento, un turno fijo o una rotación,
/// dentro de un periodo. Previsualiza lo resultante para cualquier empleado.
/// </summary>
public partial class AssignmentsViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;
    /// <summary>
    /// Takes a title, a message and a button label; DeleteAsync stops when it returns false.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> _confirm;

    public AssignmentsViewModel(IDbContextFactory<CyriLinDbContext> db,
        StatusViewModel status,
        Func<string, string, string, Task<bool>> confirm)
    {
        _db = db;
        _status = status;
        _confirm = confirm;
    }

    /// <summary>
    /// Only active employees, sorted by name; an assignment whose employee is not here loads into
    /// the form with Employee null.
    /// </summary>
    private List<EmployeeOption> _employees = new();
    /// <summary>
    /// Every assignment, newest From first; Rows is always a filtered projection of this list.
    /// </summary>
    private List<AssignmentRow> _all = new();

    public ObservableCollection<AssignmentRow> Rows { get; } = new();
    public ObservableCollection<EmployeeOption> EmployeeMatches { get; } = new();
    public ObservableCollection<IdOption> Departments { get; } = new();
    public ObservableCollection<IdOption> Shifts { get; } = new();
    public ObservableCollection<IdOption> Rotations { get; } = new();
    public ObservableCollection<string> Preview { get; } = new();

    [ObservableProperty] private AssignmentRow? _selected;
    [ObservableProperty] private string _listFilter = "";
    [ObservableProperty] private bool _onlyCurrent;

    // Edición.
    [ObservableProperty] private int _id;

    /// <summary>Destino: un empleado o un departamento.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDepartmentTarget))]
    private bool _isEmployeeTarget = true;
    [ObservableProperty] private string _employeeSearch = "";
    [ObservableProperty] private EmployeeOption? _employee;
    [ObservableProperty] private IdOption? _department;

    /// <summary>Qué se asigna: un turno fijo o una rotación.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRotationSource))]
    private bool _isShiftSource = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShiftWeek))] private IdOption? _shift;
    /// <summary>
    /// Keyed by shift Id and holding inactive shifts too, so ShiftWeek can still show a shift that
    /// is not in the Shifts list.
    /// </summary>
    private Dictionary<int, ShiftTemplate> _shiftInfo = new();
    [ObservableProperty] private IdOption? _rotation;

    [ObservableProperty] private DateTime? _from = DateTime.Today;
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private string _notes = "";

    // Vista previa.
    [ObservableProperty] private string _previewTitle = "";
    /// <summary>
    /// Bumped at the start of each preview request; a request that finds a newer value abandons its
    /// result.
    /// </summary>
    private int _previewGeneration;

    /// <summary>
    /// Has no field of its own: it writes the inverse into IsEmployeeTarget, whose attribute raises
    /// the change notice for this property.
    /// </summary>
    public bool IsDepartmentTarget { get => !IsEmployeeTarget; set => IsEmployeeTarget = !value; }
    public bool IsRotationSource { get => !IsShiftSource; set => IsShiftSource = !value; }

    /// <summary>
    /// Empty when no shift is selected or its Id is unknown; it is re-notified whenever Shift
    /// changes.
    /// </summary>
    public IReadOnlyList<WeekDayCell> ShiftWeek
        => Shift?.Id is { } id && _shiftInfo.TryGetValue(id, out var s)
            ? WeekDayCell.Of(s)
            : Array.Empty<WeekDayCell>();

    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();

        _employees = await ctx.Employees.AsNoTracking().Where(e => e.IsActive)
            .OrderBy(e => e.Name)
            .Select(e => new EmployeeOption(e.UserId, e.Name, e.DepartmentId)).ToListAsync();

        var deps = await ctx.Departments.AsNoTracking().OrderBy(d => d.Name).ToListAsync();
        var shifts = await ctx.ShiftTemplates.AsNoTracking().OrderBy(s => s.Start).ThenBy(s => s.Name).ToListAsync();
        _shiftInfo = shifts.ToDictionary(s => s.Id);
        var rotations = await ctx.ShiftRotations.AsNoTracking().OrderBy(r => r.Name).ToListAsync();

        // Each list shows active items only, while the name dictionaries below include inactive
        // ones so existing rows still get labels.
        Replace(Departments, deps.Where(d => d.IsActive).Select(d => new IdOption(d.Id, d.Name)), Department, v => Department = v);
        Replace(Shifts, shifts.Where(s => s.IsActive).Select(s =>
            new IdOption(s.Id, $"{s.Name} ({ShiftTexts.Hours(s)}, {ShiftTexts.Days(s.Days)})")), Shift, v => Shift = v);
        Replace(Rotations, rotations.Where(r => r.IsActive).Select(r => new IdOption(r.Id, r.Name)), Rotation, v => Rotation = v);

        FilterEmployees();
        // Built from active employees only, so a row for an inactive employee shows its bare
        // EmployeeId instead of "Id Name".
        var names = _employees.ToDictionary(e => e.UserId, e => e.Name);
        var depNames = deps.ToDictionary(d => d.Id, d => d.Name);
        var shiftNames = shifts.ToDictionary(s => s.Id, s => s.Name);
        var rotNames = rotations.ToDictionary(r => r.Id, r => r.Name);

        var rows = await ctx.ScheduleAssignments.AsNoTracking()
            .OrderByDescending(a => a.From).ThenByDescending(a => a.Id).ToListAsync();
        // When RotationId is set, the rotation label wins over any shift; missing names fall back
        // to localized placeholders.
        _all = rows.Select(a => new AssignmentRow(
            a.Id,
            a.EmployeeId != null,
            a.EmployeeId != null
                ? (names.TryGetValue(a.EmployeeId, out var n) ? $"{a.EmployeeId} {n}" : a.EmployeeId)
                : (a.DepartmentId is { } d && depNames.TryGetValue(d, out var dn) ? dn : L.T("(departamento)")),
            a.RotationId != null,
            a.RotationId is { } r && rotNames.TryGetValue(r, out var rn)
                ? $"{L.T("Rotación")}: {rn}"
                : a.ShiftTemplateId is { } s && shiftNames.TryGetValue(s, out var sn) ? sn : L.T("(horario)"),
            a.From,
            a.To,
            a.Notes ?? "")).ToList();
        ApplyFilter();
    }

    private static void Replace(ObservableCollection<IdOption> target, IEnumerable<IdOption> items,
        IdOption? current, Action<IdOption?> set)
    {
        // Kept before Clear so the same item can be reselected by Id; if it is gone, the first
        // item is chosen, or null when the list is empty.
        var id = current?.Id;
        target.Clear();
        foreach (var it in items) target.Add(it);
        set(target.FirstOrDefault(o => o.Id == id) ?? target.FirstOrDefault());
    }

    private void ApplyFilter()
    {
        // Remembered before Rows is cleared; if the row is filtered out, Selected becomes null,
        // otherwise setting it reloads the form.
        var sel = Selected?.Id;
        var f = ListFilter.Trim();
        var today = DateOnly.FromDateTime(DateTime.Today);
        Rows.Clear();
        // The trimmed text matches Target or Schedule ignoring case; empty text keeps every row,
        // and OnlyCurrent then limits them to today's assignments.
        foreach (var r in _all.Where(r => (f.Length == 0 || r.Target.Contains(f, StringComparison.CurrentCultureIgnoreCase)
            || r.Schedule.Contains(f, StringComparison.CurrentCultureIgnoreCase)) && (!OnlyCurrent || r.IsCurrent(today))))
            Rows.Add(r);
        Selected = Rows.FirstOrDefault(r => r.Id == sel);
    }

    private void FilterEmployees()
    {
        var f = EmployeeSearch.Trim();
        var current = Employee;
        EmployeeMatches.Clear();
        // UserId matching uses the default ordinal, case-sensitive comparison; at most 200 matches
        // are listed.
        foreach (var e in _employees.Where(e => f.Length == 0 || e.UserId.Contains(f)
            || e.Name.Contains(f, StringComparison.CurrentCultureIgnoreCase)).Take(200))
            EmployeeMatches.Add(e);
        // With search text, the first match is selected, or null if nothing matches; with empty
        // text, the current employee is kept and inserted at the top if it lies beyond the first
        // 200.
        if (f.Length > 0) Employee = EmployeeMatches.FirstOrDefault();
        else
        {
            if (current != null && !EmployeeMatches.Contains(current)) EmployeeMatches.Insert(0, current);
            Employee = current;
        }
    }

    [RelayCommand]
    private void New()
    {
        // Clearing Id makes the next save insert; target, source and their picked items are left
        // as they are.
        Selected = null;
        Id = 0;
        Notes = "";
        From = DateTime.Today;
        To = null;
    }

    /// <summary>
    /// Only the chosen target and source get values; the other pair is null. A missing From becomes
    /// today, and blank notes are stored as null.
    /// </summary>
    private ScheduleAssignment ToEntity() => new()
    {
        Id = Id,
        EmployeeId = IsEmployeeTarget ? Employee?.UserId : null,
        DepartmentId = IsEmployeeTarget ? null : Department?.Id,
        ShiftTemplateId = IsShiftSource ? Shift?.Id : null,
        RotationId = IsShiftSource ? null : Rotation?.Id,
        From = DateOnly.FromDateTime(From ?? DateTime.Today),
        To = To.HasValue ? DateOnly.FromDateTime(To.Value) : null,
        Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim()
    };

    [RelayCommand]
    private Task SaveAsync() => _status.RunAsync(async () =>
    {
        var e = ToEntity();
        // A non-null result is an error message; nothing is written in that case.
        var err = ScheduleRules.Validate(e);
        if (err != null) { _status.Error(err); return; }
        await using var ctx = await _db.CreateDbContextAsync();
        // Update attaches the detached entity and marks all of its columns modified, so every
        // field is overwritten.
        if (e.Id == 0) ctx.ScheduleAssignments.Add(e);
        else ctx.ScheduleAssignments.Update(e);
        await ctx.SaveChangesAsync();
        // After SaveChanges, an inserted entity carries its generated Id.
        Id = e.Id;
        await LoadAsync();
        // Setting Selected triggers OnSelectedChanged, which reloads the form from the database.
        Selected = Rows.FirstOrDefault(r => r.Id == e.Id);
        await UpdatePreviewAsync();
        _status.Info(L.T("Asignación guardada."));
        // The audit text is the status message set just above.
        await Audit.WriteAsync(_db, "AssignmentSave", _status.Message);
    });

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Kept locally so the confirmation and the delete use the same row even if Selected
        // changes while the dialog is open.
        var row = Selected;
        if (row == null) return;
        if (!await _confirm(L.T("Eliminar asignación"),
            L.F("¿Quitar el horario \"{0}\" de {1}?", row.Schedule, row.Target),
            L.T("Eliminar"))) return;
        await _status.RunAsync(async () =>
        {
            await using var ctx = await _db.CreateDbContextAsync();
            var e = await ctx.ScheduleAssignments.FindAsync(row.Id);
            // If the row is already gone, nothing is removed, but the form is still reset and the
            // list reloaded.
            if (e != null) ctx.ScheduleAssignments.Remove(e);
            await ctx.SaveChangesAsync();
            // Runs before LoadAsync so the reload finds no selection and does not reselect the
            // deleted Id.
            New();
            await LoadAsync();
            await UpdatePreviewAsync();
            _status.Info(L.T("Asignación eliminada."));
            await Audit.WriteAsync(_db, "AssignmentDelete", _status.Message);
        });
    }

    /// <summary>Al seleccionar una fila, carga sus datos en el formulario para editar.</summary>
    partial void OnSelectedChanged(AssignmentRow? value)
    {
        if (value == null) return;
        // Not awaited; the status wrapper runs the load in the background.
        _ = _status.RunAsync(async () =>
        {
            await using var ctx = await _db.CreateDbContextAsync();
            var a = await ctx.ScheduleAssignments.FindAsync(value.Id);
            if (a == null) return;
            Id = a.Id;
            // Lookups use the active-only lists, so an inactive employee, department, shift or
            // rotation leaves its field null.
            Employee = a.EmployeeId == null ? null : _employees.FirstOrDefault(e => e.UserId == a.EmployeeId);
            Department = a.DepartmentId == null ? null : Departments.FirstOrDefault(d => d.Id == a.DepartmentId);
            Shift = a.ShiftTemplateId == null ? null : Shifts.FirstOrDefault(s => s.Id == a.ShiftTemplateId);
            Rotation = a.RotationId == null ? null : Rotations.FirstOrDefault(r => r.Id == a.RotationId);
            // An assignment with neither an employee nor a department is treated as targeting an
            // employee.
            IsEmployeeTarget = a.EmployeeId != null || (a.EmployeeId == null && a.DepartmentId == null);
            IsShiftSource = a.RotationId == null;
            From = a.From.ToDateTime(TimeOnly.MinValue);
            To = a.To?.ToDateTime(TimeOnly.MinValue);
            Notes = a.Notes ?? "";
            await UpdatePreviewAsync();
        });
    }

    partial void OnListFilterChanged(string value) => ApplyFilter();
    partial void OnOnlyCurrentChanged(bool value) => ApplyFilter();
    partial void OnEmployeeSearchChanged(string value) => FilterEmployees();
    /// <summary>
    /// Fires on each Employee change, including every search keystroke that changes the first
    /// match; the returned Task is dropped.
    /// </summary>
    partial void OnEmployeeChanged(EmployeeOption? value) => UpdatePreviewAsync();

    private async Task UpdatePreviewAsync()
    {
        Preview.Clear();
        // Cleared and counted before the first await, so an older request that resumes later sees
        // a different number and stops.
        var generation = ++_previewGeneration;
        var e = Employee;
        if (e == null) { PreviewTitle = ""; return; }
        PreviewTitle = L.F("Horario de {0} — {1} (próximos 14 días)", e.UserId, e.Name);
        try
        {
            await using var ctx = await _db.CreateDbContextAsync();
            var resolver = await ScheduleResolver.LoadAsync(ctx);
            // A newer preview started while loading; it fills the list instead.
            if (generation != _previewGeneration) return;
            var from = DateOnly.FromDateTime(DateTime.Today);
            for (var i = 0; i < 14; i++)
            {
                // Resolves today plus the next 13 days, passing the department so department
                // assignments apply when the employee has none.
                var d = resolver.Resolve(e.UserId, e.DepartmentId, from.AddDays(i));
                // A day that has a schedule but no shift counts as a rest day.
                var txt = d.HasSchedule
                    ? (d.Shift == null ? L.T("Descanso") : d.Shift.Name + "  " + ShiftTexts.Hours(d.Shift))
                    : L.T("Sin horario");
                var src = d.Source switch
                {
                    ScheduleSource.Employee => L.T("(propio)"),
                    ScheduleSource.Department => L.T("(departamento)"),
                    _ => ""
                };
                // Day and month are formatted with the current culture, for example a short
                // weekday name followed by 05/03.
                Preview.Add($"{d.Date.ToDateTime(TimeOnly.MinValue):ddd dd/MM}  {txt}  {src}");
            }
        }
        catch (Exception ex) { _status.Error(ex.GetBaseException().Message); }
    }

}
