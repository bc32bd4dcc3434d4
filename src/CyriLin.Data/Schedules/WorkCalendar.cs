using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Schedules;

/// <summary>The wall calendar the day evaluator consults before it looks at clocks: which days are
/// holidays and which are covered by an employee-specific absence. Loaded once per evaluation run
/// and immutable afterwards, so the evaluation loop never touches the database for it.</summary>
public sealed class WorkCalendar
{
    /// <summary>A calendar with no holidays and no absences.</summary>
    public static WorkCalendar Empty { get; } = new([], []);

    private readonly Dictionary<DateOnly, Holiday> _holidays;
    private readonly ILookup<string, Absence> _absences;

    public WorkCalendar(IEnumerable<Holiday> holidays, IEnumerable<Absence> absences)
    {
        // Two holidays on the same date keep whichever comes first instead of making ToDictionary
        // throw on a duplicate key.
        _holidays = holidays.GroupBy(h => h.Date).ToDictionary(g => g.Key, g => g.First());
        // A lookup yields an empty sequence for an unknown employee, so AbsenceOn returns null
        // without a key check.
        _absences = absences.ToLookup(a => a.EmployeeId);
    }

    /// <summary>Loads the calendar, optionally narrowed to the period being evaluated, so the whole
    /// holiday and absence history is not read every run. Rows that merely touch the range are kept:
    /// an absence from 28 Apr covering 2 May must still mute 2 May.</summary>
    public static async Task<WorkCalendar> LoadAsync(CyriLinDbContext db, DateOnly? from = null, DateOnly? to = null, CancellationToken ct = default)
    {
        var holidays = db.Holidays.AsNoTracking();
        var absences = db.Absences.AsNoTracking();
        if (from is { } f)
        {
            holidays = holidays.Where(h => h.Date >= f);
            // With only one bound given, the other side of the range stays open.
            absences = absences.Where(a => a.To >= f);
        }

        if (to is { } t)
        {
            holidays = holidays.Where(h => h.Date <= t);
            absences = absences.Where(a => a.From <= t);
        }

        // The two queries are awaited one after the other because a DbContext does not allow
        // concurrent operations.
        return new WorkCalendar(await holidays.ToListAsync(ct), await absences.ToListAsync(ct));
    }

    /// <summary>The holiday on this date, null if it is a normal day.</summary>
    public Holiday HolidayOn(DateOnly date) => _holidays.GetValueOrDefault(date);

    /// <summary>The employee's absence covering this date, null if none.</summary>
    public Absence AbsenceOn(string employeeId, DateOnly date) => _absences[employeeId].FirstOrDefault(a => a.Covers(date));
}

/// <summary>Field-validation wording of the schedules and calendar forms.</summary>
public static class CalendarRules
{
    /// <summary>Names one overlapping absence instead of repeating "there's a conflict": choosing which one to edit or
    /// delete is useless when you don't know which it is.</summary>
    public static string? Validate(Absence a, IEnumerable<Absence> others)
    {
        if (string.IsNullOrWhiteSpace(a.EmployeeId)) return L.T("Elija el empleado.");
        if (a.To < a.From) return L.T("La fecha \"Hasta\" no puede ser anterior a \"Desde\".");
        // A mistyped year would otherwise turn one absence into one spanning thousands of years.
        if (a.To.DayNumber - a.From.DayNumber > 366) return L.T("Una ausencia puede durar como máximo un año.");
        // Bounds are inclusive, so sharing even one day is a clash: 1–5 May and 5–9 May overlap.
        // The Id check stops an edited absence from clashing with its own stored copy.
        var clash = others.FirstOrDefault(o => o.Id != a.Id && o.EmployeeId == a.EmployeeId && o.From <= a.To && a.From <= o.To);
        return clash is null ? null : L.F("Se cruza con otra ausencia del empleado ({0}, {1:yyyy-MM-dd} a {2:yyyy-MM-dd}).",
            AbsenceTexts.Name(clash.Type), clash.From.ToDateTime(TimeOnly.MinValue), clash.To.ToDateTime(TimeOnly.MinValue));
    }

    /// <summary>A holiday must have a name.</summary>
    public static string? Validate(Holiday h) => string.IsNullOrWhiteSpace(h.Name) ? L.T("Escriba el nombre del feriado.") : null;
}
