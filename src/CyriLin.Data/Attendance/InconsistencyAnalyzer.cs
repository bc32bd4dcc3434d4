using System.Linq;
using System.Collections.Generic;
using CyriLin.Core.Entities;
using CyriLin.Data.Schedules;

namespace CyriLin.Data.Attendance;

/// <summary>
/// Analiza cada día frente a su jornada efectiva y lista las inconsistencias
/// del día, marcando la parte cubierta por las autorizaciones.
/// </summary>
public sealed class InconsistencyAnalyzer
{
    private readonly AttendanceRules rules;
    private readonly IReadOnlyList<InconsistencyAuthorization> authorizations;
    private readonly IReadOnlyDictionary<int, AuthorizationReason> reasons;

    public InconsistencyAnalyzer(AttendanceRules rules,
        IReadOnlyList<InconsistencyAuthorization> authorizations,
        IReadOnlyDictionary<int, AuthorizationReason> reasons)
    {
        this.rules = rules;
        this.authorizations = authorizations;
        this.reasons = reasons;
    }

    public IReadOnlyList<DayAnalysis> Analyze(IEnumerable<DailyAttendance> days) =>
        days.Select(Analyze).ToList();

    /// <summary>
    /// Analyzes one day by its status. Days whose status has no case here produce no
    /// inconsistencies, and an absence is only reported when both ends of the shift are known.
    /// </summary>
    public DayAnalysis Analyze(DailyAttendance d)
    {
        var items = new List<Inconsistency>();
        var start = d.ScheduledStart;
        var end = d.ScheduledEnd;
        // Marcajes compactados por repetidos.
        var p = IgnoreRepeats(d.Punches, rules.RepeatedPunchMinutes);

        switch (d.Status)
        {
            case DayStatus.Absent:
                if (start is { } aS && end is { } aE)
                    items.Add(Make(InconsistencyType.Absence, 'E', null, aS, aE, d.ExpectedMinutes));
                break;
            case DayStatus.Excused:
                if (start is { } eS && end is { } eE)
                {
                    var abs = Make(InconsistencyType.Absence, 'E', null, eS, eE, d.ExpectedMinutes);
                    // Solo la inasistencia sin goce descuenta del pago: es la
                    // única clase de ausencia que no se cubre con el salario.
                    var paid = d.Absence != AbsenceType.UnpaidLeave;
                    // A paid excused absence is fully authorized up front, so ApplyAuthorizations
                    // skips it. An unpaid one keeps zero authorized minutes and is flagged Unpaid.
                    items.Add(abs with
                    {
                        AuthorizedDay = paid ? abs.DayMinutes : 0,
                        AuthorizedNight = paid ? abs.NightMinutes : 0,
                        Authorized = paid,
                        ReasonCode = AbsenceCode(d.Absence),
                        ReasonName = d.Absence is { } a ? AbsenceTexts.Name(a) : null,
                        Unpaid = d.Absence == AbsenceType.UnpaidLeave
                    });
                }
                break;
            case DayStatus.Worked:
                if (start is { } s && end is { } f)
                    WorkedDay(d, s, f, p, items, Make);
                break;
            case DayStatus.HolidayWorked:
            case DayStatus.RestWorked:
                // Día de descanso/feriado trabajado son horas extraordinarias;
                // un marcaje suelto en ellos es una omisión: sin salida de día
                // trabajado no hay cómo mensurar las horas.
                if (p.Count == 1 || p.Count % 2 == 1)
                    items.Add(new Inconsistency
                    {
                        EmployeeId = d.EmployeeId, Date = d.Date,
                        Type = InconsistencyType.Incomplete, Movement = 'E', At = p[^1]
                    });
                // Las horas extra nocturnas se reconocen con su recargo
                // nocturno, no como extra diurna ordinaria.
                if (p.Count >= 2 && d.WorkedMinutes > 0)
                {
                    // Night is capped at the worked minutes, so DayMinutes never goes negative.
                    var night = Math.Min(d.WorkedMinutes,
                        d.NightMinutes + d.OvertimeNightMinutes);
                    items.Add(new Inconsistency
                    {
                        EmployeeId = d.EmployeeId, Date = d.Date,
                        Type = InconsistencyType.Overtime, Movement = 'J',
                        At = p[^1], OnHoliday = d.Status == DayStatus.HolidayWorked,
                        Minutes = d.WorkedMinutes, NightMinutes = night,
                        DayMinutes = d.WorkedMinutes - night
                    });
                }
                break;
        }

        // Flags a shift longer than the daily limit; for example, with DailyHours 8 any expected
        // time over 480 minutes.
        return new DayAnalysis(d, ApplyAuthorizations(d, items)) { Extended = d.ExpectedMinutes > rules.DailyHours * 60 };

        // Given minutes override the span length, and the night share is prorated over the span.
        // For example, a 120-minute span with 60 night minutes and 90 given minutes gives
        // round(60*90/120) = 45 night.
        Inconsistency Make(InconsistencyType type, char? movement, DateTime? at,
            DateTime from, DateTime to, int? minutes = null)
        {
            var span = (int)Math.Floor((to - from).TotalMinutes);
            var total = minutes ?? Math.Max(0, span);
            var night = Math.Min(total, (int)Math.Round(
                (double)AttendanceCalculator.NightOverlap(rules, from, to) * total / Math.Max(1, span)));
            return new Inconsistency
            {
                EmployeeId = d.EmployeeId, Date = d.Date, Type = type, Movement = movement,
                At = at, Minutes = total, NightMinutes = night, DayMinutes = total - night
            };
        }
    }

    /// <summary>Descarta los marcajes intermedios que quedan dentro de la
    /// ventana del primero o del último, conservando siempre ambos
    /// extremos.</summary>
    public static IReadOnlyList<DateTime> IgnoreRepeats(IReadOnlyList<DateTime> p, int minutes)
    {
        // A non-positive window disables compaction. Fewer than three punches leave nothing
        // between the ends to drop.
        if (minutes <= 0 || p.Count < 3) return p;
        var window = TimeSpan.FromMinutes(minutes);
        var first = p[0]; var last = p[^1];
        // Todos los marcajes dentro de la ventana: quedan el primero y el último.
        if (last - first <= window) return [first, last];
        var kept = new List<DateTime> { first };
        for (var i = 1; i < p.Count - 1; i++)
            if (p[i] - first > window && last - p[i] > window) kept.Add(p[i]);
        kept.Add(last);
        return kept;
    }

    /// <summary>Descuento o extra desde el borde indicado: duración mínima
    /// útil y bloques informativos.</summary>
    private static int Block(int minutes, int block) =>
        block > 1 ? Math.Max(0, minutes) / block * block : Math.Max(0, minutes);

    private void WorkedDay(DailyAttendance d, DateTime start, DateTime end,
        IReadOnlyList<DateTime> p, List<Inconsistency> items,
        Func<InconsistencyType, char?, DateTime?, DateTime, DateTime, int?, Inconsistency> make)
    {
        // Covers a missing entry, a missing exit, or an odd punch count. With both ends missing,
        // At is null.
        if (d.In is null || d.Out is null || (p.Count >= 3 && p.Count % 2 == 1))
            items.Add(new Inconsistency
            {
                EmployeeId = d.EmployeeId, Date = d.Date, Type = InconsistencyType.Incomplete,
                Movement = d.In is null ? 'E' : 'S', At = d.In ?? d.Out
            });

        if (d.In is { } entry)
        {
            if (entry < start)
            {
                // Bloques: lo elegible se mide en bloques
                // completos y lo que sobre no se cuenta.
                var raw = (int)Math.Floor((start - entry).TotalMinutes);
                var minutes = Block(raw, rules.OvertimeEntryBlockMinutes);
                if (minutes > 0)
                    items.Add(make(InconsistencyType.Overtime, 'E', entry, start.AddMinutes(-minutes), start, minutes));
            }
            // The late minutes come from the day's own computation, not from the gap between the
            // start and the entry.
            if (d.LateMinutes > 0)
                // La mora va del inicio de la jornada a la entrada.
                items.Add(make(InconsistencyType.Late, 'E', entry, start, entry, d.LateMinutes));
        }

        if (d.Out is { } exit)
        {
            if (d.EarlyLeaveMinutes > 0)
                items.Add(make(InconsistencyType.EarlyLeave, 'S', exit, exit, end, d.EarlyLeaveMinutes));
            var rawExtra = (int)Math.Floor((exit - end).TotalMinutes);
            // The exit tolerance is checked on the raw minutes, before block rounding.
            if (exit > end && rawExtra >= AttendanceCalculator.ExitTolerance(rules))
            {
                var minutes = Block(rawExtra, rules.OvertimeExitBlockMinutes);
                if (minutes > 0)
                    items.Add(make(InconsistencyType.Overtime, 'S', exit, end, end.AddMinutes(minutes), minutes));
            }
        }

        // Recesos: los huecos entre marcajes dentro de la jornada son pausas;
        // la tolerancia del día las cubre primero (se descuenta al inicio del
        // hueco) y lo que exceden se informa. Los huecos fuera de la jornada
        // se informan como exceso.
        if (p.Count >= 4 && p.Count % 2 == 0)
        {
            // Tolerancia acumulada del día: cada sobrebreak descuenta lo que
            // excede; lo que cabe todavía cancela descuento.
            var tolerance = d.BreakAllowanceMinutes;
            // Odd indexes are break exits and the next punch is the return. For example, 08:00,
            // 12:00, 13:00, 17:00 gives one gap, 12:00 to 13:00.
            for (int i = 1; i + 1 < p.Count; i += 2)
            {
                DateTime lo = p[i];
                var hi = p[i + 1];
                // A gap is only inside if it lies entirely within the shift. A gap that crosses a
                // shift edge gets no tolerance and is reported as ExcessBreak.
                bool inside = lo >= start && hi <= end;
                var minutes = (int)Math.Floor((hi - lo).TotalMinutes);
                if (inside && tolerance > 0)
                {
                    // The allowance is spent in punch order. For example, with 30 minutes and gaps
                    // of 20 and 25, the first is covered and 15 minutes of the second are
                    // reported.
                    var grace = Math.Min(tolerance, minutes);
                    tolerance -= grace;
                    minutes -= grace;
                    if (minutes <= 0) continue;   // cubierto por la tolerancia
                    // The uncovered part is placed at the end of the gap, so its night share is
                    // measured there.
                    lo = hi.AddMinutes(-minutes);
                }
                if (minutes > 0)
                    items.Add(make(inside ? InconsistencyType.Pause : InconsistencyType.PauseOutsideShift,
                        'P', p[i], lo, hi, minutes));
            }
        }
    }

    /// <summary>Código persistido de la ausencia, para el informe y la
    /// nómina.</summary>
    private static string? AbsenceCode(AbsenceType? t) => t switch
    {
        AbsenceType.Vacation => "VAC",
        AbsenceType.SickLeave => "INCAP",
        AbsenceType.PaidLeave => "P/CG",
        AbsenceType.UnpaidLeave => "P/SG",
        _ => null,
    };

    /// <summary>Marca como autorizada la parte acordada. Con minutos
    /// acotados, los reparte entre las piezas del tipo, salidas primero.</summary>
    private List<Inconsistency> ApplyAuthorizations(DailyAttendance d, List<Inconsistency> items)
    {
        var result = new List<Inconsistency>(items);
        // Only pieces not yet authorized are grouped by type, which leaves paid excused absences
        // untouched.
        foreach (var group in items.Where(i => !i.Authorized).GroupBy(i => i.Type))
        {
            var matching = authorizations.Where(a => a.EmployeeId == d.EmployeeId
                && a.Type == group.Key && a.Covers(d.Date)).ToList();
            if (matching.Count == 0) continue;
            // The reason, the Unpaid flag and the Id always come from the first matching
            // authorization.
            var reason = reasons.GetValueOrDefault(matching[0].ReasonId);
            // Una autorización sin minutos lo cubre todo; si no, se consume
            // la suma de sus minutos.
            int? allowance = matching.Any(a => a.Minutes is null)
                ? null : matching.Sum(a => a.Minutes ?? 0);
            // Exits go first, so bounded minutes cover early leaves and exit overtime before
            // entries and breaks.
            foreach (var piece in group.OrderBy(i => i.Movement == 'S' ? 0 : 1))
            {
                var use = allowance is null ? piece.Minutes : Math.Min(allowance.Value, piece.Minutes);
                // A missing punch has no minutes but is still linked, and it is authorized unless
                // the authorization is unpaid.
                if (piece.Minutes == 0 && piece.Type != InconsistencyType.Incomplete) continue;   // ya cubierta
                if (allowance is not null && use == 0 && piece.Type != InconsistencyType.Incomplete) continue;
                if (allowance is not null) allowance -= use;
                // Authorized night is prorated. For example, a 60-minute piece with 20 night
                // minutes and 30 used gives 10 night and 20 day.
                var night = piece.Minutes == 0 ? 0
                    : Math.Min(piece.NightMinutes, (int)Math.Round((double)piece.NightMinutes * use / piece.Minutes));
                // An unpaid authorization links the piece but authorizes no minutes and leaves it
                // unauthorized.
                if (matching[0].Unpaid) { night = 0; use = 0; }
                result[result.IndexOf(piece)] = piece with
                {
                    AuthorizedNight = night,
                    AuthorizedDay = use - night,
                    Authorized = !matching[0].Unpaid
                        && (piece.Type == InconsistencyType.Incomplete || use >= piece.Minutes),
                    ReasonCode = reason?.Code,
                    ReasonName = reason?.Name,
                    Unpaid = matching[0].Unpaid,
                    AuthorizationId = matching[0].Id
                };
            }
        }
        return result;
    }
}
