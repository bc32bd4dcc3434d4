/*
 * Lists, creates, edits and deletes employee absences from one form. LoadAsync caches the employee
 * list used by the type-ahead search and then runs the list query. Picking a row copies its values
 * into the form fields. Saving builds an absence from those fields, checks it against the
 * employee's other absences, stores it, reloads and reselects the list, writes an audit entry and
 * raises Changed. Each operation opens its own short-lived context from the factory, so no tracked
 * entity lives between calls.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.EntityFrameworkCore;

using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Schedules;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Ausencias y permisos.</summary>
public partial class AbsencesViewModel(
    IDbContextFactory<CyriLinDbContext> db,
    StatusViewModel status,
    Func<string, string, string, Task<bool>> confirm) : ObservableObject
{
    /// <summary>
    /// The employee search filters this in-memory list rather than querying the database, so it
    /// stays empty until LoadAsync has run.
    /// </summary>
    private List<EmployeeOption> _employees = [];

    /// <summary>Listado en pantalla.</summary>
    public ObservableCollection<AbsenceRow> Rows { get; } = [];

    /// <summary>Filtro por texto del listado.</summary>
    [ObservableProperty] private string _listFilter = "";

    /// <summary>Desde del listado (por defecto, el año en curso).</summary>
    [ObservableProperty] private DateTime? _listFrom = new(DateTime.Today.Year, 1, 1);

    /// <summary>Hasta del listado.</summary>
    [ObservableProperty] private DateTime? _listTo = new(DateTime.Today.Year, 12, 31);

    /// <summary>Ausencia seleccionada.</summary>
    [ObservableProperty] private AbsenceRow? _selected;

    /// <summary>Empleados que coinciden con el texto escrito.</summary>
    public ObservableCollection<EmployeeOption> EmployeeMatches { get; } = [];

    /// <summary>Escritura del empleado; filtra los emparejamientos.</summary>
    [ObservableProperty] private string _employeeSearch = "";

    /// <summary>Empleado elegido.</summary>
    [ObservableProperty] private EmployeeOption? _employee;

    /// <summary>Tipos de ausencia.</summary>
    public IReadOnlyList<AbsenceTypeOption> Types => AbsenceTypeOption.All;

    /// <summary>Tipo elegido.</summary>
    [ObservableProperty] private AbsenceTypeOption _type = AbsenceTypeOption.All[0];

    /// <summary>Primer día.</summary>
    [ObservableProperty] private DateTime? _from = DateTime.Today;

    /// <summary>Último día.</summary>
    [ObservableProperty] private DateTime? _to = DateTime.Today;

    /// <summary>Motivo u observaciones.</summary>
    [ObservableProperty] private string _notes = "";

    /// <summary>Se ha guardado o eliminado una ausencia.</summary>
    public event Func<Task>? Changed;

    /// <summary>Carga los empleados y los listados.</summary>
    public async Task LoadAsync()
    {
        await using var ctx = await db.CreateDbContextAsync();
        _employees = await ctx.Employees.AsNoTracking()
            .OrderBy(e => e.Name)
            .Select(e => new EmployeeOption(e.UserId, e.Name, e.DepartmentId))
            .ToListAsync();
        // Re-applies the current search text now that employees exist; otherwise EmployeeMatches
        // would stay empty.
        OnEmployeeSearchChanged(EmployeeSearch);
        await SearchAsync();
    }

    /// <summary>Carga las ausencias en vigor del intervalo.</summary>
    [RelayCommand]
    public async Task SearchAsync()
    {
        await using var ctx = await db.CreateDbContextAsync();
        var q = ctx.Absences.AsNoTracking();
        // This is an overlap test, not a containment test. An absence from 20 Dec to 10 Jan passes
        // both bounds of either year, so it shows in both. A null bound leaves that side open.
        if (ListFrom is { } f) { var d = DateOnly.FromDateTime(f); q = q.Where(a => a.To >= d); }
        if (ListTo is { } t) { var d = DateOnly.FromDateTime(t); q = q.Where(a => a.From <= d); }
        var text = ListFilter.Trim();
        if (text.Length > 0)
            q = q.Where(a => a.EmployeeId.Contains(text) ||
                             a.Employee.Name.Contains(text));

        // Newest first, and no more than 2000 rows are read.
        var data = await q.OrderByDescending(a => a.From).Take(2000)
            .Select(a => new AbsenceRow(
                a.Id, a.EmployeeId, a.EmployeeId + " — " + a.Employee.Name,
                a.Type, a.From, a.To, a.Notes))
            .ToListAsync();

        // Reloaded rows are new record instances, so the selection is matched again by id. It
        // becomes null if that absence is gone. A non-null match triggers OnSelectedChanged, which
        // refills the form.
        var sel = Selected?.Id;
        Rows.Clear();
        foreach (var r in data)
            Rows.Add(r);
        Selected = Rows.FirstOrDefault(r => r.Id == sel);
    }

    /// <summary>Deja el formulario para una ausencia nueva.</summary>
    [RelayCommand]
    private void New()
    {
        // Employee and Type keep their values; only the selection, notes and dates reset. A null
        // selection makes SaveAsync insert with Id 0.
        Selected = null;
        Notes = "";
        From = DateTime.Today;
        To = DateTime.Today;
    }

    /// <summary>Rellena el formulario con la ausencia seleccionada.</summary>
    partial void OnSelectedChanged(AbsenceRow? value)
    {
        if (value is null)
            return;
        // This is null when the absence's employee is not in the cached list.
        Employee = _employees.FirstOrDefault(e => e.UserId == value.EmployeeId);
        // The chosen employee is added to the matches so the combo can show it even when the
        // current search text filters it out.
        if (Employee is not null && !EmployeeMatches.Contains(Employee))
            EmployeeMatches.Insert(0, Employee);
        // First throws if the stored type has no matching option.
        Type = Types.First(t => t.Type == value.Type);
        From = value.From.ToDateTime(TimeOnly.MinValue);
        To = value.To.ToDateTime(TimeOnly.MinValue);
        Notes = value.Notes ?? "";
    }

    /// <summary>Filtra los emparejamientos del texto escrito y elige el primero.</summary>
    partial void OnEmployeeSearchChanged(string value)
    {
        // The id match is ordinal and case-sensitive, while the name match ignores case.
        var text = value.Trim();
        EmployeeMatches.Clear();
        foreach (var e in _employees
            .Where(e => text.Length == 0 || e.UserId.Contains(text)
                        || e.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase))
            .Take(200))
            EmployeeMatches.Add(e);
        // Only non-empty text picks an employee. It takes the first match in name order, or null
        // if nothing matches. Clearing the text keeps the current choice.
        if (text.Length > 0)
            Employee = EmployeeMatches.FirstOrDefault();
    }

    /// <summary>Guarda la ausencia.</summary>
    [RelayCommand]
    private Task SaveAsync() => status.RunAsync(async () =>
    {
        // Id 0 means insert. A missing To falls back to From and then to today. A missing employee
        // gives an empty id.
        var a = new Absence
        {
            Id = Selected?.Id ?? 0,
            EmployeeId = Employee?.UserId ?? "",
            Type = Type.Type,
            From = DateOnly.FromDateTime(From ?? DateTime.Today),
            To = DateOnly.FromDateTime(To ?? From ?? DateTime.Today),
            Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
        };

        await using var ctx = await db.CreateDbContextAsync();
        // Includes the absence being edited, since it belongs to the same employee.
        var others = await ctx.Absences.AsNoTracking()
            .Where(x => x.EmployeeId == a.EmployeeId).ToListAsync();
        var error = CalendarRules.Validate(a, others);
        if (error is not null)
        {
            status.Error(error);
            return;
        }

        // Update attaches the detached entity and marks all its columns modified.
        if (a.Id == 0)
            ctx.Absences.Add(a);
        else
            ctx.Absences.Update(a);
        await ctx.SaveChangesAsync();

        await SearchAsync();
        Selected = Rows.FirstOrDefault(r => r.Id == a.Id);
        // The day count is inclusive: from 3 to 5 March gives 5 − 3 + 1 = 3 days.
        status.Info(L.F("Ausencia guardada: {0}, {1} día(s).",
            AbsenceTexts.Name(a.Type), a.To.DayNumber - a.From.DayNumber + 1));
        // The audit text is the status message set just above.
        await Audit.WriteAsync(db, "AbsenceSave", status.Message);
        if (Changed is not null)
            await Changed();
    });

    /// <summary>Borra la ausencia seleccionada.</summary>
    [RelayCommand]
    private async Task DeleteAsync()
    {
        var row = Selected;
        if (row is null)
            return;
        // The arguments are title, message and button text. Declining returns before any database
        // work.
        if (!await confirm(L.T("Eliminar ausencia"),
            L.F("¿Eliminar {0} de {1} ({2} a {3})?",
                row.TypeText, row.Employee, row.FromText, row.ToText),
            L.T("Eliminar")))
            return;

        await status.RunAsync(async () =>
        {
            await using var ctx = await db.CreateDbContextAsync();
            // If the absence no longer exists, nothing is removed, but the list is still
            // refreshed.
            var a = await ctx.Absences.FindAsync(row.Id);
            if (a is not null)
                ctx.Absences.Remove(a);
            await ctx.SaveChangesAsync();
            // Clearing the selection first means the reload does not look for the deleted row.
            New();
            await SearchAsync();

            status.Info(L.T("Ausencia eliminada."));
            await Audit.WriteAsync(db, "AbsenceDelete", status.Message);
            if (Changed is not null)
                await Changed();
        });
    }
}
