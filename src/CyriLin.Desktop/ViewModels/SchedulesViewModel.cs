using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Horarios y jornadas: pestañas de turnos, rotaciones, asignación, feriados, ausencias, reglas
/// y autorizaciones, con los catálogos de departamentos y cargos.
/// </summary>
public partial class SchedulesViewModel : ObservableObject
{
    public const int AuthorizationsTab = 6;

    public SchedulesViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status)
    {
        // Read on each call, so a confirmation set after construction still applies; with none
        // set, every confirmation counts as accepted.
        Task<bool> Ask(string t, string m, string ok) => ConfirmAsync?.Invoke(t, m, ok) ?? Task.FromResult(true);

        Departments = new CatalogViewModel(CatalogKind.Department, db, status, Ask);
        Positions = new CatalogViewModel(CatalogKind.Position, db, status, Ask);
        Shifts = new ShiftsViewModel(db, status, Ask);
        Rotations = new RotationsViewModel(db, status, Ask);
        Assignments = new AssignmentsViewModel(db, status, Ask);
        Holidays = new HolidaysViewModel(db, status, Ask);
        Absences = new AbsencesViewModel(db, status, Ask);
        Rules = new RulesViewModel(db, status, Ask);
        Authorizations = new AuthorizationsViewModel(db, status, Ask);
        Reasons = new AuthorizationReasonsViewModel(db, status, Ask);

        // Al crear o renombrar un motivo, la lista donde se elige se actualiza sola.
        Reasons.Changed += Authorizations.LoadAsync;

        // Assignments reload before outside listeners hear of the change.
        Departments.Changed += async () => { await Assignments.LoadAsync(); await RaiseCatalogsChanged(); };
        Positions.Changed += RaiseCatalogsChanged;

        // Cambiar los turnos o las rotaciones altera las asignaciones ya cargadas (sus nombres).
        Shifts.Changed += async () => { await Rotations.LoadAsync(); await Assignments.LoadAsync(); };
        Rotations.Changed += Assignments.LoadAsync;

        // Keeps the default tolerance in Shifts in step with what Rules last saved.
        Rules.Changed += () => { Shifts.DefaultTolerance = Rules.SavedDefaultTolerance; return Task.CompletedTask; };
        // A full reload rebuilds rows whose texts were formatted in the previous language.
        L.Changed += () => LoadAsync();
    }

    public CatalogViewModel Departments { get; }
    public CatalogViewModel Positions { get; }
    public ShiftsViewModel Shifts { get; }
    public RotationsViewModel Rotations { get; }
    public AssignmentsViewModel Assignments { get; }
    public HolidaysViewModel Holidays { get; }
    public AbsencesViewModel Absences { get; }
    public RulesViewModel Rules { get; }
    public AuthorizationsViewModel Authorizations { get; }
    public AuthorizationReasonsViewModel Reasons { get; }

    /// <summary>Confirmación que muestra la vista; sin ella se acepta.</summary>
    public Func<string, string, string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>Un catálogo (departamentos o cargos) cambió.</summary>
    public event Func<Task>? CatalogsChanged;
    /// <summary>
    /// With several subscribers, only the task of the last handler is awaited; with none, a
    /// completed task is returned.
    /// </summary>
    private Task RaiseCatalogsChanged() => CatalogsChanged?.Invoke() ?? Task.CompletedTask;

    public async Task LoadAsync()
    {
        await Departments.LoadAsync();
        await Positions.LoadAsync();
        await Shifts.LoadAsync();
        await Rotations.LoadAsync();
        await Assignments.LoadAsync();
        await Holidays.LoadAsync();
        await Absences.LoadAsync();
        await Rules.LoadAsync();
        await Authorizations.LoadAsync();
        await Reasons.LoadAsync();
        // Runs after Rules.LoadAsync so Shifts gets the tolerance just loaded.
        Shifts.DefaultTolerance = Rules.SavedDefaultTolerance;
    }

    [ObservableProperty] private int _selectedTab;
}

/// <summary>Textos compartidos para mostrar turnos (días, horas, almuerzo).</summary>
public static class ShiftTexts
{
    private static readonly (WorkDays Day, string Name)[] DayNames =
    [
        (WorkDays.Monday, "Lu"), (WorkDays.Tuesday, "Ma"), (WorkDays.Wednesday, "Mi"), (WorkDays.Thursday, "Ju"),
        (WorkDays.Friday, "Vi"), (WorkDays.Saturday, "Sá"), (WorkDays.Sunday, "Do"),
    ];

    /// <summary>Días del turno: los rangos conocidos con su nombre, si no, los días sueltos.</summary>
    public static string Days(WorkDays d)
    {
        // Ranges match only exactly, so any other set of days falls through to single day names.
        if (d == WorkDays.MondayToFriday) return L.T("Lunes a viernes");
        if (d == WorkDays.MondayToSaturday) return L.T("Lunes a sábado");
        if (d == WorkDays.All) return L.T("Todos los días");
        // Output follows the DayNames order, Monday to Sunday; an empty set gives an empty string.
        return string.Join(" ", DayNames.Where(x => (d & x.Day) != 0).Select(x => L.T(x.Name)));
    }

    /// <summary>
    /// Shifts that end the next day get a translated "+1 day" suffix.
    /// </summary>
    public static string Hours(ShiftTemplate s)
        => $"{s.Start:HH\\:mm} – {s.End:HH\\:mm}" + (s.CrossesMidnight ? " " + L.T("(+1 día)") : "");

    public static string Break(ShiftTemplate s) => s.BreakMode switch
    {
        BreakMode.Fixed => L.F("{0} min fijo", s.BreakMinutes),
        BreakMode.Punched => L.F("{0} min marcado", s.BreakMinutes),
        _ => L.T("Sin almuerzo"),
    };

    /// <summary>
    /// Whole hours are not wrapped at 24, so 1 day 2 h 30 min shows as "26:30 h".
    /// </summary>
    public static string Duration(TimeSpan t) => $"{(int)t.TotalHours}:{t.Minutes:00} h";
}

/// <summary>Fila de la tabla de turnos (textos ya formateados).</summary>
public sealed record ShiftRow(int Id, string Name, string Hours, string Days, string Break, string Work, bool IsActive, string Color)
{
    /// <summary>Idioma con el que se creó la fila.</summary>
    public string Lang { get; } = L.Language;
    public string Active => IsActive ? L.T("Sí") : L.T("No");
}

/// <summary>Opción de la lista del turno para el descanso (almuerzo).</summary>
public sealed record BreakOption(BreakMode Mode, string Name)
{
    /// <summary>
    /// Name holds the untranslated text; translation happens each time the option is shown.
    /// </summary>
    public override string ToString() => L.T(Name);
    /// <summary>Las opciones de la lista.</summary>
    public static readonly IReadOnlyList<BreakOption> All =
    [
        new(BreakMode.Fixed, "Fijo (se descuenta siempre)"),
        new(BreakMode.Punched, "Marcado (salida y regreso)"),
        new(BreakMode.None, "Sin almuerzo"),
    ];
}
