/*
 * Models attendance inconsistencies for one employee and date, deriving unauthorized minutes,
 * pending state, a short code and a localized name from the stored day/night totals. A movement of
 * 'J' switches code and name to rest-day or holiday variants whatever the type. DayAnalysis pairs
 * a DailyAttendance with its inconsistencies, splits worked minutes into day and night parts, and
 * flags entry or exit movements for highlighting.
 */
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Attendance;

public sealed record Inconsistency
{
    public required string EmployeeId { get; init; }
    public required DateOnly Date { get; init; }
    public required InconsistencyType Type { get; init; }
    public char? Movement { get; init; }
    public DateTime? At { get; init; }
    public int Minutes { get; init; }
    public int DayMinutes { get; init; }
    public int NightMinutes { get; init; }
    public int AuthorizedDay { get; init; }
    public int AuthorizedNight { get; init; }
    public bool Authorized { get; init; }
    public string? ReasonCode { get; init; }
    public string? ReasonName { get; init; }
    public bool Unpaid { get; init; }
    public int? AuthorizationId { get; init; }
    public bool OnHoliday { get; init; }

    public bool IsRestOrHoliday => Movement == 'J';
    public int AuthorizedMinutes => AuthorizedDay + AuthorizedNight;
    /// <summary>
    /// Subtracts without clamping; for example DayMinutes 90 with AuthorizedDay 60 leaves 30
    /// unauthorized day minutes.
    /// </summary>
    public int UnauthorizedDay => DayMinutes - AuthorizedDay;
    public int UnauthorizedNight => NightMinutes - AuthorizedNight;
    public int UnauthorizedMinutes => UnauthorizedDay + UnauthorizedNight;
    public bool Justified => Authorized || ReasonCode != null;
    /// <summary>
    /// Incomplete items stay pending until justified even with zero unauthorized minutes, while
    /// other types are pending only when some minutes remain unauthorized.
    /// </summary>
    public bool IsPending => !Justified && (Type == InconsistencyType.Incomplete || UnauthorizedMinutes > 0);

    public string Code => IsRestOrHoliday
        ? (OnHoliday ? L.T("FE") : L.T("DE"))
        : Type switch
        {
            InconsistencyType.Late => "ET",
            InconsistencyType.EarlyLeave => "SA",
            InconsistencyType.Incomplete => "IN",
            InconsistencyType.Pause => "PA",
            InconsistencyType.PauseOutsideShift => "PAFJ",
            InconsistencyType.Absence => "AU",
            _ => Justified || AuthorizedMinutes > 0 ? "EX" : "ST",
        };

    public static string TypeName(InconsistencyType t, bool authorizedOvertime = false) => t switch
    {
        InconsistencyType.Late => L.T("ENT-Tarde"),
        InconsistencyType.EarlyLeave => L.T("SAL-Antes"),
        InconsistencyType.Incomplete => L.T("Incompleta"),
        InconsistencyType.Pause => L.T("Pausa"),
        InconsistencyType.PauseOutsideShift => L.T("Pausa fuera de jornada"),
        InconsistencyType.Absence => L.T("Ausencia"),
        _ => authorizedOvertime ? L.T("Extra") : L.T("Sobretiempo"),
    };

    public string Name
    {
        get
        {
            // Passing Code == "EX" names overtime as authorized extra time; the flag has no effect
            // on the other types.
            if (!IsRestOrHoliday) return TypeName(Type, Code == "EX");
            if (!OnHoliday) return L.T("JRN. DESCANSO");
            return L.T("JRN. FERIADO");
        }
    }
}

public sealed record DayAnalysis(DailyAttendance Day, IReadOnlyList<Inconsistency> Items)
{
    public int NightWorked => Day.NightMinutes + Day.OvertimeNightMinutes;
    /// <summary>
    /// Worked minutes less night and night-overtime minutes, floored at zero; for example 480
    /// worked with 120 + 30 night gives 330.
    /// </summary>
    public int DayWorked => Math.Max(0, Day.WorkedMinutes - NightWorked);

    public bool InHighlight => Items.Any(i => i.Movement == 'E' && (i.Type == InconsistencyType.Late || i.Type == InconsistencyType.Overtime));

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the minutes check applies only to Overtime and any
    /// early leave on an exit highlights.
    /// </summary>
    public bool OutHighlight => Items.Any(i => i.Movement == 'S' && (i.Type == InconsistencyType.EarlyLeave || i.Type == InconsistencyType.Overtime && i.Minutes > 0));

    public bool Extended { get; init; }
}
