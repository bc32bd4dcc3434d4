/*
 * Folds a period's per-day analyses into one immutable set of counts and minute totals per
 * inconsistency type. The static Of method flattens every day's items and keeps only those whose
 * type the kinds filter admits. It derives each figure from that one filtered list, while worked
 * time is read straight from the days. IsEmpty then reads only the count fields to tell whether
 * anything was flagged.
 */
using CyriLin.Core.Entities;

namespace CyriLin.Data.Attendance;

/// <summary>
/// Agregados del periodo: conteos y minutos por tipo.
/// </summary>
public sealed record InconsistencyTotals
{
    public int LateCount { get; init; }
    public int LateMinutes { get; init; }
    public int EarlyCount { get; init; }
    public int EarlyMinutes { get; init; }
    public int IncompleteCount { get; init; }
    public int PauseCount { get; init; }
    public int PauseMinutes { get; init; }
    public int AbsenceCount { get; init; }
    public int AbsenceMinutes { get; init; }
    public int OvertimeCount { get; init; }
    public int OvertimeDay { get; init; }
    public int OvertimeNight { get; init; }
    public int ExtraCount { get; init; }
    public int ExtraDay { get; init; }
    public int ExtraNight { get; init; }
    public int RestCount { get; init; }
    public int RestDay { get; init; }
    public int RestNight { get; init; }
    public int HolidayCount { get; init; }
    public int HolidayDay { get; init; }
    public int HolidayNight { get; init; }
    public int PauseOutsideCount { get; init; }
    public int PauseOutsideMinutes { get; init; }
    public int WorkedDay { get; init; }
    public int WorkedNight { get; init; }
    public int AuthorizedDay { get; init; }
    public int AuthorizedNight { get; init; }
    public int UnauthorizedDay { get; init; }
    public int UnauthorizedNight { get; init; }

    /// <summary>
    /// By default every kind is included; narrowing kinds shrinks all item-based figures but leaves
    /// WorkedDay and WorkedNight unchanged.
    /// </summary>
    public static InconsistencyTotals Of(IEnumerable<DayAnalysis> days, InconsistencyKinds kinds = InconsistencyKinds.All)
    {
        // The days are materialized once because the sequence is read twice, for the items and for
        // worked time.
        var list = days.ToList();
        var items = list.SelectMany(d => d.Items).Where(i => kinds.Has(i.Type)).ToList();

        // Incomplete items count when not justified; every other type counts only with
        // unauthorized minutes. For example, two Late items with 10 and 0 minutes give LateCount 1
        // and LateMinutes 10.
        int Count(InconsistencyType t) => items.Count(i => i.Type == t && (t == InconsistencyType.Incomplete ? !i.Justified : i.UnauthorizedMinutes > 0));
        // Sums unauthorized minutes for the type over all its items, so items with none add 0.
        int Min(InconsistencyType t) => items.Where(i => i.Type == t).Sum(i => i.UnauthorizedMinutes);

        // Overtime on rest days or holidays is left out here and reported through the rest and
        // holiday groups instead. One item can count toward both OvertimeCount and ExtraCount when
        // it has both unauthorized and authorized minutes.
        var overtimeItems = items.Where(i => i.Type == InconsistencyType.Overtime && !i.IsRestOrHoliday).ToList();
        // Items are picked by flags rather than by type, so any kind of item on a rest day falls
        // here, and RestCount counts them regardless of their minutes.
        var restItems = items.Where(i => i.IsRestOrHoliday && !i.OnHoliday).ToList();
        var holidayItems = items.Where(i => i.IsRestOrHoliday && i.OnHoliday).ToList();

        return new()
        {
            LateCount = Count(InconsistencyType.Late),
            LateMinutes = Min(InconsistencyType.Late),
            EarlyCount = Count(InconsistencyType.EarlyLeave),
            EarlyMinutes = Min(InconsistencyType.EarlyLeave),
            IncompleteCount = Count(InconsistencyType.Incomplete),
            PauseCount = Count(InconsistencyType.Pause),
            PauseMinutes = Min(InconsistencyType.Pause),
            AbsenceCount = Count(InconsistencyType.Absence),
            AbsenceMinutes = Min(InconsistencyType.Absence),

            // El desglose de horas va en las columnas día/noche (UnauthorizedDay/Night):
            // el total no se reparte mediante porcentajes.
            OvertimeCount = overtimeItems.Count(i => i.UnauthorizedMinutes > 0),
            OvertimeDay = overtimeItems.Sum(i => i.UnauthorizedDay),
            OvertimeNight = overtimeItems.Sum(i => i.UnauthorizedNight),

            ExtraCount = overtimeItems.Count(i => i.AuthorizedMinutes > 0),
            ExtraDay = overtimeItems.Sum(i => i.AuthorizedDay),
            ExtraNight = overtimeItems.Sum(i => i.AuthorizedNight),

            RestCount = restItems.Count,
            RestDay = restItems.Sum(i => i.DayMinutes),
            RestNight = restItems.Sum(i => i.NightMinutes),
            HolidayCount = holidayItems.Count,
            HolidayDay = holidayItems.Sum(i => i.DayMinutes),
            HolidayNight = holidayItems.Sum(i => i.NightMinutes),

            PauseOutsideCount = Count(InconsistencyType.PauseOutsideShift),
            PauseOutsideMinutes = Min(InconsistencyType.PauseOutsideShift),

            // Horas trabajadas del período, repartidas día/noche.
            WorkedDay = list.Sum(d => d.DayWorked),
            WorkedNight = list.Sum(d => d.NightWorked),

            // Suma por columnas de día/noche, sin pasar por un porcentaje global.
            AuthorizedDay = items.Sum(i => i.AuthorizedDay),
            AuthorizedNight = items.Sum(i => i.AuthorizedNight),
            UnauthorizedDay = items.Sum(i => i.UnauthorizedDay),
            UnauthorizedNight = items.Sum(i => i.UnauthorizedNight)
        };
    }

    /// <summary>
    /// Only count fields are summed, so a period with worked time but no counted item still reads
    /// as empty.
    /// </summary>
    public bool IsEmpty => LateCount + EarlyCount + IncompleteCount + PauseCount + AbsenceCount + OvertimeCount + ExtraCount + PauseOutsideCount + RestCount + HolidayCount == 0;
}
