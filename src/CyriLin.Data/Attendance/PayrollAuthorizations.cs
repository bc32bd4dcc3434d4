using CyriLin.Core.Entities;

namespace CyriLin.Data.Attendance;

/// <summary>
/// Aplica las autorizaciones al tiempo laborado antes de la nómina:
/// descuenta la mora y la salida anticipada autorizadas, reconoce la extra
/// autorizada antes del turno y limita la extra a lo autorizado cuando las
/// reglas lo exigen.
/// </summary>
public static class PayrollAuthorizations
{
    /// <summary>
    /// Devuelve los días con el tiempo laborado ya ajustado.
    /// <para>
    /// Preserva el objeto cuando no hay nada que ajustar, de modo que a los
    /// proyectos sin autorizaciones no se les reconstruyen los días.
    /// </para>
    /// </summary>
    public static IReadOnlyList<DailyAttendance> Apply(
        IReadOnlyList<DailyAttendance> days,
        IReadOnlyList<InconsistencyAuthorization> authorizations,
        AttendanceRules rules)
    {
        // Returns the same list when there is nothing to adjust.
        if (authorizations.Count == 0 && !rules.OvertimeRequiresAuthorization)
            return days;

        // Indexado por colaborador: así no se recorren todas las
        // autorizaciones en cada día.
        var byEmployee = authorizations.ToLookup(a => a.EmployeeId);
        return days.Select(d => Apply(d,
            byEmployee[d.EmployeeId].Where(a => a.Covers(d.Date)).ToList(), rules)).ToList();
    }

    private static DailyAttendance Apply(DailyAttendance d,
        List<InconsistencyAuthorization> auths, AttendanceRules rules)
    {
        // Minutos que pagan las autorizaciones del tipo: sin minutos cubren
        // el total; con minutos, hasta su suma.
        int Paid(InconsistencyType t, int total)
        {
            // Unpaid authorizations never pay. For example, limits of 15 and 20 against 50 late
            // minutes pay 35, leaving 15.
            var mine = auths.Where(a => a.Type == t && !a.Unpaid).ToList();
            if (mine.Count == 0) return 0;
            if (!mine.Any(a => a.Minutes is null))
                return Math.Min(total, mine.Sum(b => b.Minutes ?? 0));
            return total;
        }

        var late = d.LateMinutes - Paid(InconsistencyType.Late, d.LateMinutes);
        var early = d.EarlyLeaveMinutes - Paid(InconsistencyType.EarlyLeave, d.EarlyLeaveMinutes);
        var overDay = d.OvertimeDayMinutes;
        var overNight = d.OvertimeNightMinutes;

        // Lo trabajado antes del turno, en bloques completos, es
        // tiempo extra hasta donde lo cubre la autorización. Sin autorización
        // obligatoria, la extra ya registrada consume primero parte de ella;
        // con autorización obligatoria, el tope se aplica después.
        if (!rules.OvertimeBeforeShift
            && d.In is { } workedIn && d.ScheduledStart is { } shiftStart && workedIn < shiftStart)
        {
            // Math.Max avoids dividing by zero. For example, an entry at 07:10, a start at 08:00
            // and a block of 15 give 45 minutes.
            var block = Math.Max(1, rules.OvertimeEntryBlockMinutes);
            var raw = (int)Math.Floor((shiftStart - workedIn).TotalMinutes) / block * block;
            var consumable = auths.Where(a => a.Type == InconsistencyType.Overtime && !a.Unpaid).ToList();
            if (raw > 0 && consumable.Count > 0)
            {
                var allUnlimited = consumable.Any(a => a.Minutes is null);
                // Without required authorization, recorded overtime uses up the limit first. For
                // example, a limit of 60 with 30 already recorded allows at most 30 more.
                var before = allUnlimited ? raw
                    : Math.Max(0, Math.Min(raw,
                        consumable.Sum(a => a.Minutes ?? 0)
                        - (rules.OvertimeRequiresAuthorization ? 0 : overDay + overNight)));
                if (before > 0)
                {
                    var start = shiftStart.AddMinutes(-before);
                    var night = Math.Min(before,
                        AttendanceCalculator.NightOverlap(rules, start, shiftStart));
                    overDay += before - night;
                    overNight += night;
                }
            }
        }

        // Con autorización obligatoria, la extra no autorizada
        // queda sin pagar.
        if (rules.OvertimeRequiresAuthorization)
        {
            // Day minutes take the cap first and night gets the rest. For example, 50 day and 40
            // night under a cap of 60 become 50 and 10; with no paid overtime authorization, all
            // overtime drops to 0.
            var cap = Paid(InconsistencyType.Overtime, overDay + overNight);
            overDay = Math.Min(overDay, cap);
            overNight = Math.Min(overNight, cap - overDay);
        }

        // An unchanged day keeps its original instance.
        if (late == d.LateMinutes && early == d.EarlyLeaveMinutes
            && overDay == d.OvertimeDayMinutes && overNight == d.OvertimeNightMinutes)
            return d;
        return d with
        {
            LateMinutes = late,
            EarlyLeaveMinutes = early,
            OvertimeDayMinutes = overDay,
            OvertimeNightMinutes = overNight
        };
    }
}
