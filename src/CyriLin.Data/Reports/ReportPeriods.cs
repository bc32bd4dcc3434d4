using CyriLin.Data.Schedules;

namespace CyriLin.Data.Reports;

/// <summary>The reports' date periods, shared so a "semana" means the same dates everywhere.</summary>
public static class ReportPeriods
{
    /// <summary>The range holding <paramref name="reference"/>: "semana" starts on Monday, "quincena" splits
    /// the month at its 15th, "mes" is the whole month, and any other period is the reference day itself.</summary>
    public static (DateOnly From, DateOnly To) Range(ReportPeriod period, DateOnly reference) => period switch
    {
        ReportPeriod.Week => (ScheduleResolver.WeekStart(reference), ScheduleResolver.WeekStart(reference).AddDays(6)),
        ReportPeriod.Fortnight => reference.Day <= 15
            ? (new(reference.Year, reference.Month, 1), new DateOnly(reference.Year, reference.Month, 15))
            : (new(reference.Year, reference.Month, 16), new DateOnly(reference.Year, reference.Month, DateTime.DaysInMonth(reference.Year, reference.Month))),
        ReportPeriod.Month => (new(reference.Year, reference.Month, 1), new DateOnly(reference.Year, reference.Month, DateTime.DaysInMonth(reference.Year, reference.Month))),
        _ => (reference, reference),
    };
}
