/*
 * Drives a report of attendance inconsistencies: it holds the filter fields, turns them into a
 * date range, runs the analysis off the UI thread and shows the result as table rows plus a totals
 * card. GenerateAsync reads Range and the filters, then runs InconsistencyReports.RunAsync and
 * Table with a context of its own. It then sets Result, which through OnResultChanged recomputes
 * CardTotals and notifies the card properties, and it rebuilds Rows and raises TableChanged. DayAt
 * maps a visible row back to an employee and day, and AuthorizeDayAsync stores authorizations and
 * then regenerates. Saved filters store the fields as strings under one section and restore them
 * through OnSavedFilterChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Attendance;
using CyriLin.Data.Reports;
using CyriLin.Data.Security;
using QuestPDF.Infrastructure;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;

namespace CyriLin.Desktop.ViewModels;

public partial class InconsistencyReportsViewModel : ObservableObject
{
    /// <summary>
    /// Departments starts with the AllDepartments entry, so the combo has a selectable item before
    /// LoadDepartmentsAsync replaces the list.
    /// </summary>
    public InconsistencyReportsViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status)
    {
        _db = db;
        _status = status;
        Departments.Add(AttendanceReportsViewModel.AllDepartments);
        Rows = new();

        Kind = InconsistencyKindOption.All[0];
        // Picks the third entry of PeriodOption.All as the starting period; the From and To
        // defaults only matter once the custom period is chosen.
        Period = PeriodOption.All[2];
        Reference = DateTime.Today;
        From = DateTime.Today.AddDays(-30);
        To = DateTime.Today;
        Department = AttendanceReportsViewModel.AllDepartments;
        Employee = "";
        // With all six flags on, SelectedKinds starts with every inconsistency kind included.
        Late = EarlyLeave = Absences = Incomplete = Pauses = Overtime = true;
        CardTotals = new();

        var names = new ObservableCollection<string>();
        // Saved filter names are read once here and sorted; later saves and deletes keep this
        // collection in step without reloading it.
        foreach (var n in SavedFilters.Load(FilterSection).Keys.Order())
            names.Add(n);
        SavedFilterNames = names;
        FilterName = "";
    }

    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;

    public IReadOnlyList<InconsistencyKindOption> Kinds => InconsistencyKindOption.All;
    public IReadOnlyList<PeriodOption> Periods => PeriodOption.All;
    public ObservableCollection<IdOption> Departments { get; } = [];

    /// <summary>Filas de la vista previa que se enlaza a la tabla de la UI.</summary>
    public ObservableCollection<ReportRowView> Rows { get; }

    [ObservableProperty] private InconsistencyKindOption _kind;
    /// <summary>
    /// Period, Reference, From and To all notify RangeText, so the shown range stays current as any
    /// of them changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCustom), nameof(RangeText))]
    private PeriodOption _period;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RangeText))]
    private DateTime? _reference;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RangeText))]
    private DateTime? _from;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RangeText))]
    private DateTime? _to;
    [ObservableProperty] private IdOption? _department;
    [ObservableProperty] private string _employee;
    [ObservableProperty] private bool _late, _earlyLeave, _absences, _incomplete, _pauses, _overtime;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasData))]
    private InconsistencyResult? _result;
    [ObservableProperty] private ReportTable? _table;
    [ObservableProperty] private bool _isLoading;

    /// <summary>Totales de la tarjeta, recalculados por <c>OnResultChanged</c>.</summary>
    [ObservableProperty]
    private InconsistencyTotals _cardTotals;

    [ObservableProperty] private bool _canAuthorize;

    /// <summary>Se emite con la tabla recién generada del reporte.</summary>
    public event Action<ReportTable>? TableChanged;

    /// <summary>Se emite al pedir autorizar las inconsistencias del rango y filtros actuales.</summary>
    public event Action<DateOnly, DateOnly, int?, string>? AuthorizeRequested;

    /// <summary>
    /// Raises the request with the range resolved at that moment; a department whose Id is null is
    /// passed through as null.
    /// </summary>
    [RelayCommand] private void Authorize()
    {
        var (from, to) = Range;
        AuthorizeRequested?.Invoke(from, to, Department?.Id, Employee);
    }

    public bool IsCustom => Period.Period == ReportPeriod.Custom;
    public bool HasData => Result?.Employees is { Count: > 0 };

    /// <summary>
    /// For the custom period, a missing From or To falls back to today and a reversed pair is
    /// swapped, so From = To + 5 days gives (To, From). Other periods are derived from Reference by
    /// ReportPeriods.Range.
    /// </summary>
    public (DateOnly From, DateOnly To) Range
    {
        get
        {
            if (IsCustom)
            {
                var a = DateOnly.FromDateTime(From ?? DateTime.Today);
                var b = DateOnly.FromDateTime(To ?? DateTime.Today);
                return b < a ? (b, a) : (a, b);
            }
            return ReportPeriods.Range(Period.Period, DateOnly.FromDateTime(Reference ?? DateTime.Today));
        }
    }

    public string RangeText
    {
        get
        {
            var (f, t) = Range;
            return L.F("Del {0:yyyy-MM-dd} al {1:yyyy-MM-dd}", f.ToDateTime(TimeOnly.MinValue), t.ToDateTime(TimeOnly.MinValue));
        }
    }

    /// <summary>
    /// Combines the checkboxes into flags; with only Late and Absences checked the result is Late |
    /// Absence, and with none checked it is zero.
    /// </summary>
    public InconsistencyKinds SelectedKinds =>
        (Late ? InconsistencyKinds.Late : 0)
        | (EarlyLeave ? InconsistencyKinds.EarlyLeave : 0)
        | (Absences ? InconsistencyKinds.Absence : 0)
        | (Incomplete ? InconsistencyKinds.Incomplete : 0)
        | (Pauses ? InconsistencyKinds.Pause : 0)
        | (Overtime ? InconsistencyKinds.Overtime : 0);

    /// <summary>
    /// Remembers the selected Id, rebuilds the list with AllDepartments first, then reselects by
    /// Id; if that department no longer exists the selection falls back to AllDepartments.
    /// </summary>
    public async Task LoadDepartmentsAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var rows = await ctx.Departments.AsNoTracking().OrderBy(d => d.Name)
            .Select(d => new IdOption(d.Id, d.Name)).ToListAsync();
        var sel = Department?.Id;
        Departments.Clear();
        Departments.Add(AttendanceReportsViewModel.AllDepartments);
        foreach (var r in rows) Departments.Add(r);
        Department = Departments.FirstOrDefault(d => d.Id == sel) ?? AttendanceReportsViewModel.AllDepartments;
    }

    [RelayCommand]
    public async Task GenerateAsync()
    {
        // Stops a second run from starting while one is active; the finally below clears the flag
        // even when the run throws.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            await _status.RunAsync(async () =>
            {
                var (from, to) = Range;
                // Compares day numbers, so a difference of exactly 92 days (93 calendar days
                // inclusive) is still accepted and 93 is rejected.
                if (to.DayNumber - from.DayNumber > 92)
                {
                    _status.Error(L.T("Elija un rango de hasta 3 meses."));
                    return;
                }
                _status.Info(L.T("Analizando inconsistencias…"));
                // The filters are captured here on the calling thread, so the background work
                // never reads view model properties.
                var filter = new AttendanceFilter(Employee, Department?.Id);
                var kinds = SelectedKinds;
                var kind = Kind.Kind;

                // The context is created and disposed inside the background task, so it is never
                // shared with the UI thread.
                var (result, table) = await Task.Run(async () =>
                {
                    await using var ctx = await _db.CreateDbContextAsync();
                    var r = await InconsistencyReports.RunAsync(ctx, from, to, filter, kinds);
                    return (r, InconsistencyReports.Table(r, kind));
                });

                // Result must be set before Rows is filled: its change handler recomputes the card
                // totals and HasData.
                Result = result;
                Table = table;
                Rows.Clear();
                foreach (var r in table.Rows)
                    Rows.Add(new ReportRowView(r.Cells, r.Style));
                TableChanged?.Invoke(table);
                // The second count only includes employees whose totals are not empty.
                _status.Info(L.F("{0} empleado(s) analizados, {1} con inconsistencias.",
                    result.Employees.Count, result.Employees.Count(e => !e.Totals.IsEmpty)));
            });
        }
        finally { IsLoading = false; }
    }

    /// <summary>Nombre de archivo sugerido según el tipo de reporte y el rango.</summary>
    public string SuggestedFileName(string extension)
    {
        var (from, to) = Range;
        // For example the TimeCard kind with the pdf extension gives
        // "tarjeta-asistencias_<from>_<to>.pdf", with both dates written as yyyyMMdd.
        var kindPart = Kind.Kind switch
        {
            InconsistencyReportKind.TimeCard => "tarjeta-asistencias",
            InconsistencyReportKind.Totals => "total-inconsistencias",
            _ => "detalle-inconsistencias",
        };
        return $"{kindPart}_{from:yyyyMMdd}_{to:yyyyMMdd}{extension}";
    }

    /// <summary>
    /// Returns null until a report has been generated.
    /// </summary>
    public IDocument? BuildPdf()
    {
        var r = Result;
        return r is null ? null : InconsistencyPdf.Build(r, Kind.Kind);
    }

    public string ReportTitle => Table?.Title ?? L.T("Reporte");

    /// <summary>
    /// Result and Kind are read before the background write, so later changes do not mix into the
    /// export; the caller's stream is not disposed here.
    /// </summary>
    public async Task ExportAsync(Stream stream, bool pdf)
    {
        var result = Result;
        if (result is null) return;
        var kind = Kind.Kind;
        await Task.Run(() =>
        {
            if (pdf) InconsistencyPdf.Write(stream, result, kind);
            else InconsistencyPdf.WriteXlsx(stream, result, kind);
        });
        _status.Info(L.T("Reporte exportado."));
    }

    /// <summary>Empleado y día al que apunta la fila en la posición <paramref name="rowIndex"/> de la tabla,
    /// con sus inconsistencias pendientes, o <see langword="null"/> si no se pueden determinar
    /// (p. ej. en el resumen, o si no se encuentra el empleado o la fecha).</summary>
    public (EmployeeAnalysis Employee, DateOnly Day, IReadOnlyList<Inconsistency> Pending)? DayAt(int rowIndex)
    {
        // The Totals view has no per-day rows, so it and any index outside Rows yield null.
        var result = Result;
        if (result is null || rowIndex < 0 || rowIndex >= Rows.Count
            || Kind.Kind == InconsistencyReportKind.Totals)
        {
            return null;
        }

        EmployeeAnalysis? employee = null;
        // Walks upward to the nearest Subtotal row, which includes the row itself, and matches its
        // first cell against PaddedCode. This relies on the employee's subtotal row sitting above
        // that employee's detail rows.
        for (var i = rowIndex; i >= 0 && employee is null; i--)
            if (Rows[i].Style == RowStyle.Subtotal)
                employee = result.Employees.FirstOrDefault(e => e.PaddedCode == Rows[i].Cells[0]);
        if (employee is null) return null;

        // La fecha está en la 2ª columna de la tarjeta y en la 1ª de las demás vistas;
        // si el texto tiene espacios se toma su último token.
        DateOnly? day = null;
        // The walk stops after checking a Subtotal row, so a date is never taken from rows that
        // belong to the previous employee.
        for (var i = rowIndex; i >= 0 && day is null; i--)
        {
            var cells = Rows[i].Cells;
            var text = Kind.Kind == InconsistencyReportKind.TimeCard ? (cells.Count > 1 ? cells[1] : "") : cells[0];
            // For text such as "Mon dd/MM/yy" only the part after the last space is parsed, with a
            // two- or four-digit year in the invariant culture.
            if (text.Contains(' ')) text = text[(text.LastIndexOf(' ') + 1)..];
            if (DateOnly.TryParseExact(text, ["dd/MM/yy", "dd/MM/yyyy"], CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
                day = d;
            if (Rows[i].Style == RowStyle.Subtotal) break;
        }
        if (day is not { } date) return null;

        // Gathers only pending items for the matching day; the list can be empty, and the tuple is
        // still returned.
        var pending = employee.Days.Where(d => d.Day.Date == date)
            .SelectMany(d => d.Items).Where(i => i.IsPending).ToList();
        return (employee, date, pending);
    }

    /// <summary>Motivos de autorización activos, ordenados por código.</summary>
    public async Task<IReadOnlyList<AuthorizationReason>> LoadReasonsAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        // Reads untracked entities, so changing the returned reasons does nothing in the database.
        return await ctx.AuthorizationReasons.AsNoTracking().Where(r => r.IsActive).OrderBy(r => r.Code).ToListAsync();
    }

    /// <summary>Materializa las inconsistencias seleccionadas de un día como una
    /// autorización por cada tipo y refresca el reporte.</summary>
    public async Task AuthorizeDayAsync(string employeeId, DateOnly date,
        IEnumerable<InconsistencyType> types, AuthorizationReason reason, int? minutes,
        bool unpaid, string? notes)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        // Distinct drops repeated types, and types the reason does not apply to are skipped
        // without an error; the reported count reflects this filtered list. The same minutes,
        // unpaid flag and notes go on every row.
        var selected = types.Distinct().Where(t => reason.AppliesTo.Has(t)).ToList();
        foreach (var type in selected)
            ctx.InconsistencyAuthorizations.Add(new InconsistencyAuthorization
            {
                EmployeeId = employeeId,
                Date = date,
                Type = type,
                Minutes = minutes,
                ReasonId = reason.Id,
                Unpaid = unpaid,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                CreatedBy = CurrentActor.UserName,
            });
        // Saves before auditing; the audit entry is written through the same context.
        await ctx.SaveChangesAsync();
        await Audit.WriteAsync(ctx, "Authorize",
            L.F("{0} inconsistencia(s) autorizadas con {1}.", selected.Count, reason.Code));
        _status.Info(L.F("{0} inconsistencia(s) autorizadas con {1}.", selected.Count, reason.Code));
        // Refreshes the report; if a generation is already running, the guard in GenerateAsync
        // makes this call return without refreshing.
        await GenerateAsync();
    }

    partial void OnResultChanged(InconsistencyResult? value)
    {
        // With no result the card shows empty totals; otherwise it sums the days of every
        // employee, limited to the kinds the result was run with.
        CardTotals = value is null
            ? new InconsistencyTotals()
            : InconsistencyTotals.Of(value.Employees.SelectMany(e => e.Days), value.Kinds);
        // The card properties are computed from CardTotals and have no notification of their own,
        // so any new card property must be added to this list.
        foreach (var name in new[]
                 {
                     nameof(LateValue), nameof(LateDetail), nameof(EarlyValue), nameof(EarlyDetail),
                     nameof(IncompleteValue), nameof(AbsentValue), nameof(AbsentDetail),
                     nameof(OvertimeValue), nameof(OvertimeDetail),
                 })
            OnPropertyChanged(name);
    }

    // ---- Filtros guardados ---------------------------------

    // Sección del almacén de filtros guardados que usa este reporte.
    private const string FilterSection = "inconsistencias";

    /// <summary>Nombres de los filtros guardados, para llenar el combo.</summary>
    public ObservableCollection<string> SavedFilterNames { get; }

    [ObservableProperty]
    private string _filterName;

    /// <summary>Filtro guardado elegido en el combo; aplicarlo lo copia a los campos.</summary>
    [ObservableProperty] private string? _savedFilter;

    /// <summary>
    /// An empty or whitespace-only name is rejected before anything is stored.
    /// </summary>
    [RelayCommand] private void SaveFilter()
    {
        var name = FilterName.Trim();
        if (name.Length == 0)
        {
            _status.Error(L.T("Escriba un nombre para el filtro."));
            return;
        }

        // Kind and period are stored as indexes into their option lists, so reordering those lists
        // changes what old filters restore. Null dates are stored as empty strings, and the flags
        // are stored as "True"/"False" in checkbox order.
        var values = new Dictionary<string, string>
        {
            ["kind"] = Kinds.ToList().IndexOf(Kind).ToString(),
            ["period"] = Periods.ToList().IndexOf(Period).ToString(),
            ["ref"] = Reference?.ToString("yyyy-MM-dd") ?? "",
            ["from"] = From?.ToString("yyyy-MM-dd") ?? "",
            ["to"] = To?.ToString("yyyy-MM-dd") ?? "",
            ["dep"] = Department?.Id.ToString() ?? "",
            ["emp"] = Employee,
            ["inc"] = string.Join(',', Late, EarlyLeave, Absences, Incomplete, Pauses, Overtime),
        };
        SavedFilters.Save(FilterSection, name, values);
        // The name is added only once, so saving under an existing name reuses its entry.
        if (!SavedFilterNames.Contains(name)) SavedFilterNames.Add(name);
        // Selecting the name triggers OnSavedFilterChanged, which reapplies the values just saved
        // and sets FilterName.
        SavedFilter = name;
        _status.Info(L.F("Filtro \"{0}\" guardado.", name));
    }

    [RelayCommand] private void DeleteFilter()
    {
        if (SavedFilter is not { } name) return;
        SavedFilters.Delete(FilterSection, name);
        SavedFilterNames.Remove(name);
        // Clearing the selection makes OnSavedFilterChanged return early, so the current fields
        // are kept.
        SavedFilter = null;
        _status.Info(L.F("Filtro \"{0}\" eliminado.", name));
    }

    partial void OnSavedFilterChanged(string? value)
    {
        // An unknown name leaves every field unchanged.
        if (value is null || !SavedFilters.Load(FilterSection).TryGetValue(value, out var v)) return;

        // A missing or out-of-range index keeps the current kind or period.
        if (int.TryParse(v.GetValueOrDefault("kind"), out var k) && k >= 0 && k < Kinds.Count)
            Kind = Kinds[k];
        if (int.TryParse(v.GetValueOrDefault("period"), out var p) && p >= 0 && p < Periods.Count)
            Period = Periods[p];

        static DateTime? D(string s) =>
            DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d : null;
        // An empty or unparsable date keeps the current value, so a filter saved without a date
        // does not clear it.
        Reference = D(v.GetValueOrDefault("ref") ?? "") ?? Reference;
        From = D(v.GetValueOrDefault("from") ?? "") ?? From;
        To = D(v.GetValueOrDefault("to") ?? "") ?? To;

        // A missing or unmatched department selects the first entry, which is AllDepartments in
        // the lists built here.
        Department = Departments.FirstOrDefault(d => d.Id?.ToString() == v.GetValueOrDefault("dep")) ?? Departments.FirstOrDefault();
        Employee = v.GetValueOrDefault("emp") ?? "";

        var inc = v.GetValueOrDefault("inc")?.Split(',');
        // The flags are applied only when exactly six values are present; any value other than
        // "True" unchecks its box.
        if (inc is { Length: 6 })
        {
            Late = inc[0] == bool.TrueString;
            EarlyLeave = inc[1] == bool.TrueString;
            Absences = inc[2] == bool.TrueString;
            Incomplete = inc[3] == bool.TrueString;
            Pauses = inc[4] == bool.TrueString;
            Overtime = inc[5] == bool.TrueString;
        }

        // Putting the name back in the text box makes a later save overwrite this same filter.
        FilterName = value;
    }

    // ---- Tarjeta de totales -------

    /// <summary>Minutos de llegada tarde, formateados para la tarjeta.</summary>
    public string LateValue => InconsistencyReports.H(CardTotals.LateMinutes);
    public string LateDetail => L.F("{0} llegada(s) tarde", CardTotals.LateCount);

    public string EarlyValue => InconsistencyReports.H(CardTotals.EarlyMinutes);
    public string EarlyDetail => L.F("{0} salida(s) antes", CardTotals.EarlyCount);

    public string IncompleteValue => CardTotals.IncompleteCount.ToString("N0");

    public string AbsentValue => CardTotals.AbsenceCount.ToString("N0");
    public string AbsentDetail => L.F("{0} sin justificar", InconsistencyReports.H(CardTotals.AbsenceMinutes));

    /// <summary>
    /// The headline adds day and night overtime minutes before formatting; the detail shows them
    /// separately.
    /// </summary>
    public string OvertimeValue => InconsistencyReports.H(CardTotals.OvertimeDay + CardTotals.OvertimeNight);
    public string OvertimeDetail => L.F("Diurno {0} · Nocturno {1}",
        InconsistencyReports.H(CardTotals.OvertimeDay), InconsistencyReports.H(CardTotals.OvertimeNight));
}
