/*
 * Lets the user search clock inconsistencies for a date range, filtered by employee text and
 * department, then authorize or un-authorize the rows they tick. LoadAsync fills the reason and
 * department pickers. SearchAsync rebuilds Rows from InconsistencyReports. AuthorizeAsync and
 * RemoveAsync act on the selected rows, ask through the injected confirm callback, write an audit
 * entry and then rerun SearchAsync so the grid shows the new state. Each operation opens its own
 * short-lived context from the factory and runs inside _status.RunAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Attendance;
using CyriLin.Data.Reports;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Hub de inconsistencias y excepciones: busca inconsistencias del reloj, las pone a la vista
/// y las autoriza (motivo, minutos, goce) o quita la autorización — todo con auditoría.
/// </summary>
public partial class AuthorizationsViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;
    /// <summary>
    /// Called with a title, a message and a button label, in that order. A false result cancels the
    /// operation before anything is written.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> _confirm;

    public AuthorizationsViewModel(
        IDbContextFactory<CyriLinDbContext> db,
        StatusViewModel status,
        Func<string, string, string, Task<bool>> confirm)
    {
        _db = db;
        _status = status;
        _confirm = confirm;
        Rows = [];
        Reasons = [];
        // The department list starts with the all-departments entry so the picker has a valid
        // selection before LoadAsync runs. The default range runs from the first of the current
        // month to today.
        Departments = [AttendanceReportsViewModel.AllDepartments];
        _from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _to = DateTime.Today;
        _employeeFilter = "";
        _department = AttendanceReportsViewModel.AllDepartments;
        _pendingOnly = true;
        _minutes = "";
        _notes = "";
        _summary = "";
    }

    public ObservableCollection<InconsistencyRow> Rows { get; }

    public ObservableCollection<ReasonOption> Reasons { get; }

    public ObservableCollection<IdOption> Departments { get; }

    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();

        var reasons = await ctx.AuthorizationReasons.AsNoTracking()
            .Where(r => r.IsActive).OrderBy(r => r.Code).ToListAsync();
        // The previous selections are kept by Id across the reload. If the chosen reason is no
        // longer active, Reason becomes null, while the department falls back to all departments.
        var sel = Reason?.Reason.Id;
        Reasons.Clear();
        foreach (var r in reasons) Reasons.Add(new ReasonOption(r));
        Reason = Reasons.FirstOrDefault(r => r.Reason.Id == sel);

        var depts = await ctx.Departments.AsNoTracking()
            .OrderBy(d => d.Name).Select(d => new IdOption(d.Id, d.Name)).ToListAsync();
        var dsel = Department?.Id;
        Departments.Clear();
        Departments.Add(AttendanceReportsViewModel.AllDepartments);
        foreach (var d in depts) Departments.Add(d);
        Department = Departments.FirstOrDefault(d => d.Id == dsel) ?? AttendanceReportsViewModel.AllDepartments;
    }

    /// <summary>
    /// Null dates default to today, and reversed bounds are swapped. For example, From 10 Mar and
    /// To 2 Mar yields (2 Mar, 10 Mar).
    /// </summary>
    private (DateOnly From, DateOnly To) Range()
    {
        var from = DateOnly.FromDateTime(From ?? DateTime.Today);
        var to = DateOnly.FromDateTime(To ?? DateTime.Today);
        return to < from ? (to, from) : (from, to);
    }

    [RelayCommand]
    public Task SearchAsync() => _status.RunAsync(async () =>
    {
        var (from, to) = Range();
        // The limit is a day difference, not a day count. In a non-leap year, 1 Jan to 3 Apr gives
        // 92 and is accepted, while 1 Jan to 4 Apr gives 93 and is rejected.
        if (to.DayNumber - from.DayNumber > 92)
        {
            _status.Error(L.T("Elija un rango de hasta 3 meses."));
            return;
        }
        _status.Info(L.T("Analizando inconsistencias…"));
        // The filter is built from the bound properties before the background call, so the work
        // inside Task.Run only receives plain values.
        var filter = new AttendanceFilter(EmployeeFilter, Department?.Id);
        var result = await Task.Run(async () =>
        {
            await using var ctx = await _db.CreateDbContextAsync();
            return await InconsistencyReports.RunAsync(ctx, from, to, filter);
        });

        Rows.Clear();
        // Employees, days and items are flattened into one row list. PendingOnly is applied here,
        // after the report, so the summary counts only the displayed rows; with PendingOnly on,
        // both numbers in the summary are equal.
        foreach (var emp in result.Employees)
            foreach (var item in emp.Days.SelectMany(d => d.Items)
                .Where(i => !PendingOnly || i.IsPending))
                Rows.Add(new InconsistencyRow(item, emp.Name));
        Summary = L.F("{0} inconsistencia(s), {1} pendiente(s).", Rows.Count, Rows.Count(r => r.Item.IsPending));
        _status.Info(Summary);
    });

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var r in Rows) r.IsSelected = true;
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var r in Rows) r.IsSelected = false;
    }

    [RelayCommand]
    private Task AuthorizeAsync() => _status.RunAsync(async () =>
    {
        // Selected rows that are already authorized are dropped here without a message.
        var selected = Rows.Where(r => r.IsSelected && r.Item.IsPending).ToList();
        if (selected.Count == 0) { _status.Error(L.T("Marque las inconsistencias que quiere autorizar.")); return; }
        if (Reason is not { } reason) { _status.Error(L.T("Elija el motivo de la autorización.")); return; }

        int? minutes = null;
        // An empty field stores null minutes, which the error text describes as the whole
        // inconsistency. " 30 " parses to 30, while "0", "-5" or "abc" stop the command.
        if (Minutes.Trim().Length > 0)
        {
            if (!int.TryParse(Minutes.Trim(), out var parsed) || parsed <= 0)
            { _status.Error(L.T("Los minutos deben ser un número mayor que cero (vacío = todo)."));
                return; }
            minutes = parsed;
        }

        // Rows whose type is not in the reason's AppliesTo are skipped. For example, 5 selected
        // with 3 allowed gives skipped = 2, which the confirmation text reports.
        var allowed = selected.Where(r => reason.Reason.AppliesTo.Has(r.Item.Type)).ToList();
        var skipped = selected.Count - allowed.Count;
        if (allowed.Count == 0)
        {
            _status.Error(L.F("El motivo {0} no aplica a las inconsistencias marcadas.", reason.Reason.Code));
            return;
        }
        if (!await _confirm(L.T("Autorizar inconsistencias"),
                L.F("Se autorizarán {0} inconsistencia(s) con el motivo \"{1}\"{2}.{3} ¿Continuar?",
                    allowed.Count, reason, Unpaid ? L.T(" (sin goce)") : "",
                    skipped > 0
                        ? " " + L.F("{0} no se autorizan porque el motivo no aplica a ese tipo.", skipped)
                        : ""),
                L.T("Autorizar")))
            return;

        // One record is created per allowed row, all sharing the same minutes, reason, unpaid flag
        // and notes; blank notes are stored as null.
        await using var ctx = await _db.CreateDbContextAsync();
        foreach (var item in allowed)
            ctx.InconsistencyAuthorizations.Add(new InconsistencyAuthorization
            {
                EmployeeId = item.EmployeeId,
                Date = item.Item.Date,
                Type = item.Item.Type,
                Minutes = minutes,
                ReasonId = reason.Reason.Id,
                Unpaid = Unpaid,
                Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                CreatedBy = CurrentActor.UserName,
            });
        await ctx.SaveChangesAsync();
        // The audit entry is written after the authorizations are saved, on the same context. The
        // search rerun then refreshes the rows, and the final Info replaces the summary message
        // that the search posted.
        await Audit.WriteAsync(ctx, "Authorize",
            L.F("{0} inconsistencia(s) autorizadas con {1}.", allowed.Count, reason.Reason.Code));
        await SearchAsync();
        _status.Info(L.F("{0} inconsistencia(s) autorizadas con {1}.", allowed.Count, reason.Reason.Code));
    });

    [RelayCommand]
    private Task RemoveAsync() => _status.RunAsync(async () =>
    {
        // Ids are deduplicated so the confirmation count and audit text count authorizations, not
        // rows.
        var ids = Rows.Where(r => r.IsSelected && r.Item.AuthorizationId is not null)
            .Select(r => r.Item.AuthorizationId!.Value).Distinct().ToList();
        if (ids.Count == 0) { _status.Error(L.T("Marque inconsistencias autorizadas para quitarles la autorización.")); return; }
        if (!await _confirm(L.T("Quitar autorización"),
                L.F("Se quitarán {0} autorización(es); esas inconsistencias vuelven a quedar pendientes. ¿Continuar?",
                    ids.Count), L.T("Quitar")))
            return;
        await using var ctx = await _db.CreateDbContextAsync();
        // ExecuteDeleteAsync issues the delete directly against the database without loading or
        // tracking the entities.
        await ctx.InconsistencyAuthorizations.Where(a => ids.Contains(a.Id)).ExecuteDeleteAsync();
        await Audit.WriteAsync(ctx, "Unauthorize", L.F("{0} autorización(es) quitadas.", ids.Count));
        await SearchAsync();
        _status.Info(L.F("{0} autorización(es) quitadas.", ids.Count));
    });

    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private string _employeeFilter;
    [ObservableProperty] private IdOption _department;
    [ObservableProperty] private bool _pendingOnly;
    [ObservableProperty] private ReasonOption? _reason;
    [ObservableProperty] private string _minutes;
    [ObservableProperty] private bool _unpaid;
    [ObservableProperty] private string _notes;
    [ObservableProperty] private string _summary;

    /// <summary>
    /// Choosing a reason presets Unpaid from its IsPaid flag, and the user can still change it
    /// afterwards. A null reason, as after LoadAsync drops an inactive one, leaves Unpaid as it
    /// was.
    /// </summary>
    partial void OnReasonChanged(ReasonOption? value)
    {
        if (value is not null) Unpaid = !value.Reason.IsPaid;
    }
}
