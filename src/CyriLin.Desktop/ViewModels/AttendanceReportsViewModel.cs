/*
 * Drives the attendance report screen. The filter inputs resolve through Range into a date span.
 * GenerateAsync runs the chosen report on a background task with its own DbContext and publishes
 * the result through Table, Rows and TableChanged. Export, PDF building and the suggested file
 * name read the last built Table, so exports do nothing until a report exists. Named filters are
 * stored as string dictionaries under Module. Picking one writes its values back into the inputs,
 * and SaveFilter and DeleteFilter keep SavedFilterNames in step with that store.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Attendance;
using CyriLin.Data.Reports;
using QuestPDF.Infrastructure;

namespace CyriLin.Desktop.ViewModels;

/// <summary>The report builder: tables over a chosen range and filters.</summary>
public partial class AttendanceReportsViewModel : ObservableObject
{
    /// <summary>The "all departments" entry.</summary>
    public static readonly IdOption AllDepartments = new(null, "(Todos los departamentos)");

    /// <summary>
    /// Key under which every saved filter of this screen is loaded, saved and deleted.
    /// </summary>
    private const string Module = "asistencia";

    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;

    public AttendanceReportsViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status)
    {
        _db = db;
        _status = status;
        // Holds only the all-departments entry until LoadDepartmentsAsync runs, so Department has
        // a valid selection before the database is read.
        Departments = [AllDepartments];
        Rows = [];
        _kind = ReportKindOption.All[0];
        _period = PeriodOption.All[1];
        _reference = DateTime.Today;
        // The custom range defaults to seven days ending today, that is today minus 6 through
        // today.
        _from = DateTime.Today.AddDays(-6);
        _to = DateTime.Today;
        _department = AllDepartments;
        _employee = "";
        // Names are sorted only here, because SaveFilter appends new names at the end.
        SavedFilterNames = new ObservableCollection<string>(
            SavedFilters.Load(Module).Keys.Order());
        _filterName = "";
    }

    public IReadOnlyList<ReportKindOption> Kinds => ReportKindOption.All;
    public IReadOnlyList<PeriodOption> Periods => PeriodOption.All;

    // ---------- filter inputs ----------

    [ObservableProperty] private ReportKindOption _kind;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCustom), nameof(RangeText))] private PeriodOption _period;
    /// <summary>The date a preset period is derived from.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RangeText))] private DateTime? _reference;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RangeText))] private DateTime? _from;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RangeText))] private DateTime? _to;
    [ObservableProperty] private IdOption _department;
    [ObservableProperty] private string _employee;

    public bool IsCustom => Period.Period == ReportPeriod.Custom;

    // ---------- built report ----------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasData))]
    private ReportTable? _table;

    /// <summary>Fired after a report is built.</summary>
    public event Action<ReportTable>? TableChanged;
    [ObservableProperty] private bool _isLoading;

    public ObservableCollection<IdOption> Departments { get; }
    public ObservableCollection<ReportRowView> Rows { get; }
    /// <summary>
    /// False when there is no table, when its Rows is null or when it is empty, because a null
    /// Count compared with 0 yields false.
    /// </summary>
    public bool HasData => Table?.Rows?.Count > 0;

    /// <summary>The range the current inputs describe.</summary>
    public (DateOnly From, DateOnly To) Range
    {
        get
        {
            // Missing custom dates fall back to today, and reversed ends are swapped, so From on
            // the 10th and To on the 3rd gives the 3rd to the 10th.
            if (IsCustom)
            {
                var a = DateOnly.FromDateTime(From ?? DateTime.Today);
                var b = DateOnly.FromDateTime(To ?? DateTime.Today);
                return b < a ? (b, a) : (a, b);
            }
            // Preset periods are computed from the reference date, or from today when it is unset.
            return ReportPeriods.Range(Period.Period, DateOnly.FromDateTime(Reference ?? DateTime.Today));
        }
    }

    public string RangeText
    {
        get
        {
            var (from, to) = Range;
            return L.F("Del {0:yyyy-MM-dd} al {1:yyyy-MM-dd}",
                from.ToDateTime(TimeOnly.MinValue), to.ToDateTime(TimeOnly.MinValue));
        }
    }

    /// <summary>Loads the department list.</summary>
    public async Task LoadDepartmentsAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var deps = await ctx.Departments.AsNoTracking().OrderBy(d => d.Name)
            .Select(d => new IdOption(d.Id, d.Name)).ToListAsync();
        // The selected id is remembered before clearing so the same department stays selected
        // after the reload; if it no longer exists, the selection falls back to all departments.
        var sel = Department?.Id;
        Departments.Clear();
        Departments.Add(AllDepartments);
        foreach (var d in deps) Departments.Add(d);
        Department = Departments.FirstOrDefault(d => d.Id == sel) ?? AllDepartments;
    }

    [RelayCommand]
    public async Task GenerateAsync()
    {
        // Ignores a second request while one is running; the finally block clears the flag even
        // when the work throws.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            await _status.RunAsync(async () =>
            {
                var (from, to) = Range;
                // The difference is capped at 92 days, so the range covers at most 93 days
                // inclusive; 1 January to 3 April in a non-leap year passes, and 4 April is
                // rejected.
                if (to.DayNumber - from.DayNumber > 92)
                {
                    _status.Error(L.T("Elija un rango de hasta 3 meses."));
                    return;
                }
                _status.Info(L.T("Calculando asistencia…"));

                // Kind and filter are read before Task.Run so the background work never touches
                // view-model properties.
                var kind = Kind.Kind;
                var filter = new AttendanceFilter(Employee, Department?.Id);
                var table = await Task.Run(async () =>
                {
                    // The context is created inside the background task and disposed when the
                    // report finishes.
                    await using var ctx = await _db.CreateDbContextAsync();
                    return await AttendanceReports.RunAsync(ctx, kind, from, to, filter);
                });

                // Table and Rows are updated before TableChanged fires, so handlers see the new
                // data.
                Table = table;
                Rows.Clear();
                foreach (var r in table.Rows) Rows.Add(new ReportRowView(r.Cells, r.Style));
                TableChanged?.Invoke(table);
                _status.Info(table.Summary);
            });
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>A file name suggestion for the current report.</summary>
    public string SuggestedFileName(string extension)
    {
        var (from, to) = Range;
        // Uses the table title, or the kind when no table exists, lowercased with spaces turned
        // into hyphens, followed by both dates as yyyyMMdd and the extension.
        var kind = (Table?.Title ?? Kind.ToString()).ToLowerInvariant().Replace(' ', '-');
        return $"{kind}_{from:yyyyMMdd}_{to:yyyyMMdd}{extension}";
    }

    /// <summary>The PDF document for the current report, or null.</summary>
    public IDocument? BuildPdf()
        => Table is null ? null : ReportExport.BuildPdf(Table, "Dravonix Biométrico");

    /// <summary>Heading for the printed report.</summary>
    public string ReportTitle => Table?.Title ?? L.T("Reporte");

    public async Task ExportAsync(Stream stream, bool pdf)
    {
        // The table is taken once, so a report built during the export cannot change what is being
        // written; with no table nothing happens.
        var table = Table;
        if (table is null) return;
        await Task.Run(() =>
        {
            if (pdf) ReportExport.WritePdf(stream, table, "Dravonix Biométrico");
            else ReportExport.WriteXlsx(stream, table, "Dravonix Biométrico");
        });
        _status.Info(L.F("Reporte exportado ({0:N0} filas).", table.DataRows));
    }

    // ---------- saved filters ----------

    public ObservableCollection<string> SavedFilterNames { get; }
    [ObservableProperty] private string? _savedFilter;

    partial void OnSavedFilterChanged(string? value)
    {
        // A null name, or one missing from the store, leaves all inputs unchanged. This is what
        // happens when DeleteFilter clears the selection.
        if (value is null || !SavedFilters.Load(Module).TryGetValue(value, out var d)) return;
        DateTime? D(string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var v) ? v : null;
        // Kind and period are stored as indexes into the option lists; a non-numeric or
        // out-of-range value keeps the current choice.
        if (int.TryParse(d.GetValueOrDefault("kind"), out var k) && k >= 0 && k < ReportKindOption.All.Count)
            Kind = ReportKindOption.All[k];
        if (int.TryParse(d.GetValueOrDefault("period"), out var p) && p >= 0 && p < PeriodOption.All.Count)
            Period = PeriodOption.All[p];
        // Empty or unparseable dates keep the current value. SaveFilter writes them as yyyy-MM-dd
        // and they are read back with the invariant culture.
        Reference = D(d.GetValueOrDefault("ref") ?? "") ?? Reference;
        From = D(d.GetValueOrDefault("from") ?? "") ?? From;
        To = D(d.GetValueOrDefault("to") ?? "") ?? To;
        // Departments are matched by id text. A filter saved with all departments stores an empty
        // id, which no entry matches, so the first entry, all departments, is chosen.
        Department = Departments.FirstOrDefault(x => x.Id?.ToString() == d.GetValueOrDefault("dep"))
            ?? Departments.FirstOrDefault();
        Employee = d.GetValueOrDefault("emp") ?? "";
        FilterName = value;
    }

    [ObservableProperty] private string _filterName;

    [RelayCommand]
    private void SaveFilter()
    {
        // The name is trimmed, and a blank name is rejected with an error.
        var name = FilterName.Trim();
        if (name.Length == 0) { _status.Error(L.T("Escriba un nombre para el filtro.")); return; }
        // Stores the same keys the loader reads; an option missing from its list is saved as -1,
        // which the loader ignores.
        SavedFilters.Save(Module, name, new Dictionary<string, string>
        {
            ["kind"] = ReportKindOption.All.ToList().IndexOf(Kind).ToString(),
            ["period"] = PeriodOption.All.ToList().IndexOf(Period).ToString(),
            ["ref"] = Reference?.ToString("yyyy-MM-dd") ?? "",
            ["from"] = From?.ToString("yyyy-MM-dd") ?? "",
            ["to"] = To?.ToString("yyyy-MM-dd") ?? "",
            ["dep"] = Department?.Id?.ToString() ?? "",
            ["emp"] = Employee,
        });
        // Avoids duplicate names in the list. Setting SavedFilter afterwards runs
        // OnSavedFilterChanged, which reloads the values just saved.
        if (!SavedFilterNames.Contains(name)) SavedFilterNames.Add(name);
        SavedFilter = name;
        _status.Info(L.F("Filtro \"{0}\" guardado.", name));
    }

    [RelayCommand]
    private void DeleteFilter()
    {
        var name = SavedFilter;
        if (name is null) return;
        SavedFilters.Delete(Module, name);
        SavedFilterNames.Remove(name);
        SavedFilter = null;
        _status.Info(L.F("Filtro \"{0}\" eliminado.", name));
    }
}
