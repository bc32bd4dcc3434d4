/*
 * Builds a per-day attendance breakdown for one employee from raw clock punches. Calculate widens
 * the requested range to whole weeks, resolves each day's schedule, truncates and de-duplicates
 * the punches, and assigns them to shift windows. CalculateDay then splits each day into regular,
 * night and overtime minutes, and ApplyWeeklyCap moves weekly excess into overtime. Rows are
 * trimmed back to the requested range only at the end. The rules, resolver and calendar are
 * read-only inputs, so the calculator keeps no mutable state between calls.
 */
using CyriLin.Core.Entities;
using CyriLin.Data.Schedules;

namespace CyriLin.Data.Attendance;

/// <summary>
/// Motor de cálculo — puro, sin IO. Recibe punches crudos + turno + ventana y
/// devuelve el desglose diario por las reglas de asistencia:
/// máx. 9 h/día y 45 h/semana; lo demás es tiempo extra dividido en horas día
/// y noche. Las horas nocturnas se detectan cronológicamente por franja
/// configurable. Es el equivalente de lo que hacía la vista
/// WorkedHoursReport del sistema viejo.
/// </summary>
public sealed class AttendanceCalculator(
    AttendanceRules rules, ScheduleResolver schedules, WorkCalendar calendar)
{
    public AttendanceRules Rules { get; } = rules;

    /// <summary>
    /// Calcula el periodo. Los punches se tomarán un poco antes/después del
    /// rango para poder armar bien los turnos nocturnos que caen en los bordes.
    /// </summary>
    public IReadOnlyList<DailyAttendance> Calculate(
        EmployeeInfo emp, IEnumerable<DateTime> punches,
        DateOnly from, DateOnly to, DateTime now)
    {
        // Widening to full weeks lets the weekly cap see every day of a week, even when the
        // requested range starts or ends mid-week.
        var weekFrom = ScheduleResolver.WeekStart(from);
        var weekTo = ScheduleResolver.WeekStart(to).AddDays(6);
        var days = new List<DaySchedule>();
        // One extra day on each side gives windows to overnight shifts that start before the first
        // week or run past the last. Without them, those punches would be assigned to the edge
        // days; the extra days themselves never produce rows.
        for (var d = weekFrom.AddDays(-1); d <= weekTo.AddDays(1); d = d.AddDays(1))
            days.Add(schedules.Resolve(emp.EmployeeId, emp.DepartmentId, d));

        // Truncation happens before de-duplication, so the gap test compares whole minutes. The
        // sorted output keeps each per-day list in time order, which CalculateDay relies on for
        // p[0] and p[^1].
        var byDay = AssignToDays(
            Deduplicate(punches.Select(TruncateToMinute), Rules.DuplicatePunchMinutes), days, Rules);

        var rows = new List<DailyAttendance>();
        // Punches assigned to the two padding days are dropped here, because only dates inside the
        // full weeks get a row.
        foreach (var day in days.Where(d => d.Date >= weekFrom && d.Date <= weekTo))
            rows.Add(CalculateDay(emp, day,
                byDay.GetValueOrDefault(day.Date) ?? [], now));

        // The cap runs before trimming at the next line, so days outside the requested range still
        // count toward their week's total.
        ApplyWeeklyCap(rows);
        return rows.Where(r => r.Date >= from && r.Date <= to).ToList();
    }

    // ---------------------------------------------------------- pieza por pieza

    /// <summary>Precisión mínima del lector: minuto. Los timestamps pueden traer segundos y el
    /// motor aritmético es en ticks.</summary>
    public static DateTime TruncateToMinute(DateTime t)
        => new(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute, t.Kind);

    /// <summary>
    /// Keeps a punch only when it is at least the given number of minutes after the last kept
    /// punch, not the last one seen. For example, with a gap of 3, punches at 08:00, 08:02 and
    /// 08:04 keep 08:00 and 08:04. A gap of 0 or less keeps every punch, including exact repeats.
    /// </summary>
    public static List<DateTime> Deduplicate(
        IEnumerable<DateTime> punches, int minutes)
    {
        var result = new List<DateTime>();
        foreach (var p in punches.Order())
            if (result.Count == 0 || (p - result[^1]).TotalMinutes >= minutes)
                result.Add(p);
        return result;
    }

    /// <summary>
    /// Cada marca se asigna a la jornada dentro de cuya ventana [shift±tolerancias]
    /// cae; si ninguna la contiene, al día calendario. Es lo que aísla a los
    /// nocturnos: un punch a las 23:30 del turno que inicia 23:00 del lunes es del
    /// lunes, aunque el calendario diga otra cosa.
    /// Ventanas: el `To` de cada jornada se recorta al `From` de la siguiente
    /// (al punto medio si estas se traslapan — p.ej. almuerzo de retén vs. entrada
    /// matutina). Sin esto un punch entre las dos ventanas, p.ej. el regreso del
    /// almuerzo 15:30 en un almuerzo 14:00-18:00 con la ventana "8,0,0", se pide a
    /// alguna y su ventana amplísima gana; el motor se queda sin salida, se conforma
    /// con la entrada de la mañana como salida y calcula 11.48 h desde las 07:43.
    /// </summary>
    public static Dictionary<DateOnly, List<DateTime>> AssignToDays(
        IReadOnlyList<DateTime> punches, IEnumerable<DaySchedule> days,
        AttendanceRules rules)
    {
        // Only work days get a window, running from Start minus the early tolerance to End plus
        // the late tolerance; Start and End are assumed set on those days.
        var windows = days
            .Where(d => d.IsWorkDay)
            .Select(d => new Window(
                d.Date, d.Start!.Value, d.End!.Value,
                d.Start!.Value.AddMinutes(-rules.EarlyWindowMinutes),
                d.End!.Value.AddMinutes(rules.LateWindowMinutes)))
            .OrderBy(w => w.Start)
            .ToList();

        // Adjacent pairs are compared in start order, and each trimmed window feeds the next
        // comparison. If a ends at 14:00 and b starts at 18:00 with overlapping tolerances, both
        // are cut at 16:00. If b starts before a ends, the cut is at b's start.
        for (var i = 0; i + 1 < windows.Count; i++)
        {
            var a = windows[i];
            var b = windows[i + 1];
            if (a.To <= b.From) continue;
            var cut = b.Start > a.End
                ? a.End + (b.Start - a.End) / 2
                : b.Start;
            windows[i] = a with { To = cut };
            windows[i + 1] = b with { From = cut };
        }

        var byDay = new Dictionary<DateOnly, List<DateTime>>();
        foreach (var p in punches)
        {
            // Windows are half-open, so a punch exactly on a cut point goes to the later window.
            // When no window matches, the punch falls back to its calendar date.
            var date = windows.FirstOrDefault(x => p >= x.From && p < x.To)?.Date
                       ?? DateOnly.FromDateTime(p);
            if (!byDay.TryGetValue(date, out var list)) byDay[date] = list = [];
            list.Add(p);
        }
        return byDay;
    }

    /// <summary>
    /// Start and End are the scheduled times, while From and To are the trimmed bounds used for
    /// assigning punches.
    /// </summary>
    private sealed record Window(
        DateOnly Date, DateTime Start, DateTime End, DateTime From, DateTime To);

    // -------------------------------------------------------------- por día

    private DailyAttendance CalculateDay(
        EmployeeInfo emp, DaySchedule day, List<DateTime> p, DateTime now)
    {
        var holiday = calendar.HolidayOn(day.Date);
        var absence = calendar.AbsenceOn(emp.EmployeeId, day.Date);
        var shift = day.Shift;

        // By default In and Out are the first and last punches, and Out is set only when there are
        // at least two. Agenda gives a holiday precedence over a work day, and a work day over a
        // rest day.
        var row = new DailyAttendance
        {
            EmployeeId = emp.EmployeeId,
            Name = emp.Name,
            Department = emp.Department,
            Date = day.Date,
            ShiftName = shift?.Name,
            ScheduledStart = day.Start,
            ScheduledEnd = day.End,
            In = p.Count > 0 ? p[0] : null,
            Out = p.Count > 1 ? p[^1] : null,
            Punches = p,
            ShiftCode = shift?.DisplayCode,
            Agenda = holiday != null ? "FE" : day.IsWorkDay ? "LA" : day.IsRestDay ? "DE" : "",
            ExpectedMinutes = shift == null ? 0 : Minutes(shift.ExpectedWork),
            BreakAllowanceMinutes = shift == null || shift.BreakMode == BreakMode.None
                ? 0 : shift.BreakMinutes,
            HolidayName = holiday?.Name,
            Absence = absence?.Type,
        };

        // Sin marcas: el día cuenta como se justifique.
        if (p.Count == 0)
            return row with
            {
                Status = holiday != null ? DayStatus.Holiday
                    : shift != null
                        ? absence != null
                            ? DayStatus.Excused
                            // Un día que aún no termina no es falta.
                            : day.End > now ? DayStatus.Pending : DayStatus.Absent
                    : day.IsRestDay ? DayStatus.Rest
                    : DayStatus.NoSchedule,
            };

        // Gozado (feriado) o libre → todo lo trabajado va aparte.
        if (holiday != null || shift == null)
        {
            // Work on a holiday, on a rest day or with no shift is computed from the raw
            // first-to-last span, without lateness or a scheduled clamp.
            var special = holiday != null ? DayStatus.HolidayWorked
                : day.IsRestDay ? DayStatus.RestWorked : DayStatus.WorkedNoSchedule;
            if (p.Count == 1)
                return row with { Status = special, MissingPunch = true };

            var total = Minutes(p[^1] - p[0]);
            // A break is taken off only when the day has a fixed-break shift and the span reaches
            // half the shift span. For example, a 540-minute span gives a 270-minute threshold, so
            // a 300-minute day loses the break.
            int breakBack = shift is { BreakMode: BreakMode.Fixed }
                && total >= Minutes(shift.Span) / 2 ? shift.BreakMinutes : 0;
            var workedSpecial = Math.Max(0, total - breakBack);
            // Night minutes are scaled from the raw span to the worked minutes. For example, 120
            // night minutes in a 600-minute span with 540 worked gives 108.
            var nightSpecial = Scale(NightOverlap(p[0], p[^1]), workedSpecial, total);
            // Holiday and rest-day minutes skip the daily cap; only days with no schedule go
            // through SplitDailyCap.
            return special switch
            {
                DayStatus.HolidayWorked => row with
                {
                    Status = special,
                    WorkedMinutes = workedSpecial,
                    HolidayMinutes = workedSpecial,
                    NightMinutes = nightSpecial,
                },
                DayStatus.RestWorked => row with
                {
                    Status = special,
                    WorkedMinutes = workedSpecial,
                    RestDayMinutes = workedSpecial,
                    NightMinutes = nightSpecial,
                },
                _ => SplitDailyCap(row with
                {
                    Status = special,
                    WorkedMinutes = workedSpecial,
                }, p[0], p[^1], workedSpecial, total),
            };
        }

        var shiftStart = day.Start!.Value;
        var shiftEnd = day.End!.Value;

        // Una marca suelta: un punch no se puede adivinar si fue entrada o
        // salida, así que media jornada.
        if (p.Count == 1)
        {
            // A lone punch counts as an entry when it is no farther from the scheduled start than
            // from the scheduled end, so a tie is treated as an entry.
            var isIn = (p[0] - shiftStart).Duration() <= (shiftEnd - p[0]).Duration();
            return row with
            {
                Status = DayStatus.Worked,
                MissingPunch = true,
                In = isIn ? p[0] : null,
                Out = isIn ? null : p[0],
                LateMinutes = isIn ? Late(p[0], shiftStart, shift.LateToleranceMinutes) : 0,
                EarlyLeaveMinutes = isIn ? 0 : Late(shiftEnd, p[0], shift.EarlyLeaveToleranceMinutes),
            };
        }

        var (first, last) = (p[0], p[^1]);
        // Late returns the full difference once it exceeds the tolerance, not just the part above
        // it. For example, with a tolerance of 10, arriving 12 minutes late gives 12. Early leave
        // reuses Late with its arguments swapped.
        var lateMinutes = Late(first, shiftStart, shift.LateToleranceMinutes);
        var earlyLeave = Late(shiftEnd, last, shift.EarlyLeaveToleranceMinutes);

        // Tiempo efectivo: dentro del turno, en la franja estricta.
        var effFrom = first > shiftStart ? first : shiftStart;
        // Clamping the punches to the scheduled times keeps early arrival and late exit out of
        // regular time; those are counted only as overtime below.
        var effTo = last < shiftEnd ? last : shiftEnd;
        // This is 0 when the punches lie entirely outside the shift.
        var spanEffective = Math.Max(0, Minutes(effTo - effFrom));

        // The unclamped span drives the half-shift break threshold and the punched-break
        // calculation.
        var spanTotal = Minutes(last - first);
        var missingPunch = false;
        int breakDiscount;
        switch (shift.BreakMode)
        {
            case BreakMode.Fixed:
                // Turno con comida: se descuenta completa si checó la mayor parte
                // del turno (umbral medio, igual que WorkedHoursReport).
                breakDiscount = spanTotal >= Minutes(shift.Span) / 2 ? shift.BreakMinutes : 0;
                break;
            case BreakMode.Punched:
                // With an even count of four or more, punches pair as in/out, and the break is the
                // span minus the paired time. For example, 08:00, 13:00, 14:00 and 17:00 give
                // pairs of 300 and 180 minutes in a 540-minute span, so the break is 60.
                if (p.Count >= 4 && p.Count % 2 == 0)
                {
                    // Entrada-1/salida-comida, entrada-2/salida-final: la comida
                    // son exactamente los huecos entre el punch 1 y el 2 (y desde
                    // el 3, si hubiera más de una comida).
                    int gaps = 0;
                    for (int i = 0; i + 1 < p.Count; i += 2)
                        gaps += Minutes(p[i + 1] - p[i]);
                    breakDiscount = Math.Max(0, spanTotal - gaps);
                }
                else
                {
                    // Pediatría: pueden faltar las marcas de la comida; se cobra
                    // el tope. La bandera va para que un humano audite.
                    missingPunch = true;
                    // An odd count, or fewer than four punches, falls back to the fixed-break
                    // threshold.
                    breakDiscount = spanTotal >= Minutes(shift.Span) / 2 ? shift.BreakMinutes : 0;
                }
                break;
            default:
                breakDiscount = 0;     // None
                break;
        }

        var worked = Math.Max(0, spanEffective - breakDiscount);
        // Night minutes from the clamped interval are scaled down by the same ratio that the break
        // removed.
        var night = Scale(NightOverlap(effFrom, effTo), worked, spanEffective);

        var otDay = 0; var otNight = 0;
        // Splits one interval into night and day overtime using the night band; empty or reversed
        // intervals add nothing.
        void AddOvertime(DateTime from, DateTime to)
        {
            var total = Minutes(to - from);
            if (total <= 0) return;
            var n = NightOverlap(from, to);
            otNight += n;
            otDay += total - n;
        }
        // Art. 68 LFT: solo más de lo pactado. Una salida inmediata o levemente
        // posterior es puntualidad, no salida voluntaria; esto también evita que
        // el corte de "día siguiente" del turno nocturno se cuente como horas extra.
        if (Minutes(last - shiftEnd) >= ExitTolerance(Rules))
            AddOvertime(shiftEnd, last);
        // La ventana antes de la entrada programada solo se calcula cuando una
        // regla interna lo habilita. El día laboral global queda en modo cerrado.
        if (Rules.OvertimeBeforeShift
            && Minutes(shiftStart - first) >= Math.Max(1, shift.OvertimeAfterMinutes))
            AddOvertime(first, shiftStart);

        // El tope diario y la semanal son lados de la misma moneda: no puede haber más de 9
        // horas "del día" por jornada, así que se toma hasta que cabe y el resto se vuelve
        // día. Sin esto, un horario partido con comida de 1 hora muestra 10:27 del día y otras
        // filas de la misma semana muestran 2:03.
        // El reparto se ordena por ese tope, no por el listado de turnos del UI.
        int cap = Math.Min(Minutes(shift.ExpectedWork), Rules.DailyHours * 60);
        // The cap is the smaller of the shift's expected work and the legal daily hours. For
        // example, with a cap of 480, 540 worked and 60 night, extra is 60 and extraNight rounds
        // 6.67 to 7. That leaves 53 night and 480 regular, and adds 7 night and 53 day overtime.
        if (worked > cap)
        {
            int extra = worked - cap;
            int extraNight = Scale(night, extra, worked);
            otNight += extraNight;
            otDay += extra - extraNight;
            night -= extraNight;
            worked = cap;
        }

        // The worked total includes overtime before and after the shift, so it can exceed the
        // regular minutes.
        return row with
        {
            Status = DayStatus.Worked,
            LateMinutes = lateMinutes, EarlyLeaveMinutes = earlyLeave,
            WorkedMinutes = worked + otDay + otNight,
            RegularMinutes = worked, NightMinutes = night,
            OvertimeDayMinutes = otDay, OvertimeNightMinutes = otNight,
            MissingPunch = missingPunch,
        };
    }

    /// <summary>Día que rebasa el tope diario legal: el excedente pasa a extra,
    /// conservando la proporción día/noche.</summary>
    private DailyAttendance SplitDailyCap(DailyAttendance row, DateTime from, DateTime to, int worked, int span)
    {
        // Unlike the scheduled path, this split uses the full legal daily hours, because there is
        // no shift expected work to compare with.
        var night = Scale(NightOverlap(from, to), worked, span);
        var cap = Rules.DailyHours * 60;
        if (worked <= cap) return row with { RegularMinutes = worked, NightMinutes = night };

        var extra = worked - cap;
        var extraNight = Scale(night, extra, worked);
        return row with
        {
            RegularMinutes = cap, NightMinutes = night - extraNight,
            OvertimeDayMinutes = extra - extraNight, OvertimeNightMinutes = extraNight,
        };
    }

    /// <summary>Semana de Lun–Dom (el módulo asume esa numeración de días).
    /// Todos los días de la semana comparten el cap: el excedente se quita
    /// de las horas ordinarias, desde el cierre hacia atrás.</summary>
    private void ApplyWeeklyCap(List<DailyAttendance> rows)
    {
        // Indexes are kept with each row, so replacements land in the caller's list. Excess is
        // removed from the latest day backward. For example, a 2700-minute cap against 2880
        // regular minutes moves 180 minutes out of the week's last day that has regular time,
        // carrying its share of night minutes.
        var cap = Rules.WeeklyHours * 60;
        foreach (var week in rows.Select((r, i) => (Row: r, Index: i))
                     .GroupBy(x => ScheduleResolver.WeekStart(x.Row.Date)))
        {
            var excess = week.Sum(x => x.Row.RegularMinutes) - cap;
            foreach (var (row, i) in week.OrderByDescending(x => x.Row.Date))
            {
                if (excess <= 0) break;
                // A day with no regular minutes has nothing to give, so the remaining excess moves
                // to the earlier days.
                if (row.RegularMinutes == 0) continue;
                var take = Math.Min(excess, row.RegularMinutes);
                var night = Scale(row.NightMinutes, take, row.RegularMinutes);
                rows[i] = row with
                {
                    RegularMinutes = row.RegularMinutes - take,
                    NightMinutes = row.NightMinutes - night,
                    OvertimeDayMinutes = row.OvertimeDayMinutes + take - night,
                    OvertimeNightMinutes = row.OvertimeNightMinutes + night,
                };
                excess -= take;
            }
        }
    }

    // ------------------------------------------------------ horas y días

    /// <summary>Minutos del intervalo cuyo reloj cae en la franja nocturna.</summary>
    public int NightOverlap(DateTime a, DateTime b) => NightOverlap(Rules, a, b);

    /// <summary>
    /// Walks every calendar day from the day before a through b's date and sums the overlap with
    /// that day's night band. For example, with a 22:00–06:00 band, 20:00 to 02:00 the next day
    /// overlaps only the band starting on a's date, giving 240.
    /// </summary>
    public static int NightOverlap(AttendanceRules rules, DateTime a, DateTime b)
    {
        if (b <= a) return 0;
        double minutes = 0;
        // Un día antes del primer punch: cubre turnos que arrancan ya con las
        // "horas de hoy" en la franja nocturna (p.ej. empieza a las 06:00 y la
        // franja nocturna comenzaba a las 05:00).
        for (var day = DateOnly.FromDateTime(a).AddDays(-1); day <= DateOnly.FromDateTime(b); day = day.AddDays(1))
        {
            var nightFrom = day.ToDateTime(rules.NightStart);
            // When DayStart is not after NightStart, the band crosses midnight and ends on the
            // next day; otherwise it starts and ends on the same date.
            var nightTo = (rules.DayStart <= rules.NightStart ? day.AddDays(1) : day).ToDateTime(rules.DayStart);
            var lo = a > nightFrom ? a : nightFrom;
            var hi = b < nightTo ? b : nightTo;
            if (hi > lo) minutes += (hi - lo).TotalMinutes;
        }
        // The double is rounded to whole minutes only once, after every band is summed.
        return (int)Math.Round(minutes);
    }

    /// <summary>
    /// The tolerance is at least one minute, so an exit exactly at shift end never creates
    /// overtime, even when the configured tolerance is 0.
    /// </summary>
    public static int ExitTolerance(AttendanceRules rules)
        => Math.Max(1, rules.OvertimeExitToleranceMinutes);

    private static int Late(DateTime actual, DateTime expected, int tolerance)
    {
        var late = Minutes(actual - expected);
        return late <= tolerance ? 0 : late;
    }

    /// <summary>
    /// Flooring drops partial minutes, so 59 seconds gives 0 and a span of minus 30 seconds gives
    /// minus 1.
    /// </summary>
    private static int Minutes(TimeSpan t) => (int)Math.Floor(t.TotalMinutes);

    /// <summary>
    /// Math.Round here rounds midpoints to the even value, so 2.5 becomes 2. A zero or negative
    /// denominator returns 0 instead of dividing.
    /// </summary>
    private static int Scale(int part, int numerator, int denominator)
        => denominator > 0 ? (int)Math.Round(part * (double)numerator / denominator) : 0;
}
