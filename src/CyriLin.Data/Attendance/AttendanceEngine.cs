using Microsoft.EntityFrameworkCore;
using CyriLin.Contracts;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Data.Schedules;

namespace CyriLin.Data.Attendance;

/// <summary>
/// Motor de asistencia: carga reglas + horarios, lee marcas y calcula.
/// </summary>
public static class AttendanceEngine
{
    /// <summary>Reglas de asistencia (fila única). Si aún no existe, devuelve los valores por defecto.</summary>
    public static async Task<AttendanceRules> LoadRulesAsync(CyriLinDbContext db, CancellationToken ct = default)
        => await db.AttendanceRules.AsNoTracking().FirstOrDefaultAsync(ct) ?? new AttendanceRules();

    /// <summary>Guarda las reglas (siempre en la fila única Id=1).</summary>
    public static async Task SaveRulesAsync(CyriLinDbContext db, AttendanceRules rules, CancellationToken ct = default)
    {
        // The rules always live in row 1, so this replaces that row or creates it.
        rules.Id = 1;
        if (await db.AttendanceRules.AnyAsync(r => r.Id == 1, ct))
            db.AttendanceRules.Update(rules);
        else
            db.AttendanceRules.Add(rules);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Calcula el reporte de asistencia del rango.
    /// </summary>
    public static async Task<IReadOnlyList<DailyAttendance>> RunAsync(
        CyriLinDbContext db, DateOnly from, DateOnly to, AttendanceFilter? filter = null,
        DateTime? now = null, CancellationToken ct = default)
    {
        // A reversed range is swapped instead of rejected.
        if (to < from) (from, to) = (to, from);

        var rules = await LoadRulesAsync(db, ct);
        var resolver = await ScheduleResolver.LoadAsync(db, ct);

        // Semanas completas del rango, con un día de margen, para el calendario laboral.
        var weekStart = ScheduleResolver.WeekStart(from);
        var weekEnd = ScheduleResolver.WeekStart(to).AddDays(6);
        var calendar = await WorkCalendar.LoadAsync(db, weekStart.AddDays(-1), weekEnd.AddDays(1), ct);

        // 1) Marcas: UN solo roundtrip para cubrir todo el rango.
        var punchFrom = weekStart.AddDays(-1).ToDateTime(TimeOnly.MinValue);
        // The end is exclusive. With weekEnd on the 7th it stops at 00:00 on the 9th, so the whole
        // of the 8th is covered.
        var punchTo = weekEnd.AddDays(2).ToDateTime(TimeOnly.MinValue);

        // Método usado por cada marca (para distinguir manual/automático),
        // deducido del VerifyMode y del código de verificación.
        var rawMethods = await db.AttendanceLogs.AsNoTracking()
            .Where(a => a.Timestamp >= punchFrom && a.Timestamp < punchTo)
            .Select(a => new { a.UserId, a.Timestamp, a.VerifyMode, a.VerifyCode })
            .ToListAsync(ct);
        var punchesByUser = rawMethods.ToLookup(a => a.UserId, a => a.Timestamp);

        // TryAdd keeps the first method seen when several punches share a minute. Lookups in
        // MethodsOf by a time that matches no key yield null, and OfType drops it.
        var methods = new Dictionary<(string, DateTime), string>();
        foreach (var a in rawMethods)
            methods.TryAdd((a.UserId, AttendanceCalculator.TruncateToMinute(a.Timestamp)),
                VerifyCodes.Describe(a.VerifyMode, a.VerifyCode));

        // 2) Empleados (seleccionados o todos los activos).
        var q = db.Employees.AsNoTracking().Where(e => e.IsActive);
        if (filter?.DepartmentId is int depId)
            q = q.Where(e => e.DepartmentId == depId);
        var text = filter?.Employee?.Trim() ?? "";
        if (text.Length > 0)
            q = q.Where(e => e.UserId.Contains(text) || e.Name.Contains(text));
        var employees = await q.OrderBy(e => e.Name)
            .Select(e => new EmployeeInfo(e.UserId, e.Name, e.DepartmentId, e.Department != null ? e.Department.Name : null))
            .ToListAsync(ct);

        var calculator = new AttendanceCalculator(rules, resolver, calendar);
        var nowLocal = now ?? DateTime.Now;
        var result = new List<DailyAttendance>();

        foreach (var e in employees)
        {
            // Sin horario en el rango y sin marcas: se omite.
            var hasSchedule = Enumerable.Range(0, to.DayNumber - from.DayNumber + 1)
                .Any(i => resolver.Resolve(e.EmployeeId, e.DepartmentId, from.AddDays(i)).HasSchedule);
            var userPunches = punchesByUser[e.EmployeeId].ToList();
            // The punch window is wider than from..to, so a punch in the margin alone keeps an
            // employee with no schedule.
            if (!hasSchedule && userPunches.Count == 0) continue;

            result.AddRange(calculator.Calculate(e, userPunches, from, to, nowLocal).Select(d => d with
            {
                Methods = MethodsOf(d, methods)
            }));
        }
        return result;
    }

    private static string MethodsOf(DailyAttendance d, Dictionary<(string, DateTime), string> methods)
        => string.Join(" / ", d.Punches.Select(p => methods.GetValueOrDefault((d.EmployeeId, p))).OfType<string>().Distinct());

    /// <summary>
    /// Día "turnado" de cada marca: se asignan las marcas de cada usuario a los días
    /// de su horario (o el de su departamento), para que un turno nocturno
    /// ligue su salida de madrugada al día del turno.
    /// </summary>
    public static async Task<Func<string, DateTime, DateOnly>> ShiftDayMapAsync(
        CyriLinDbContext db, IEnumerable<(string UserId, DateTime Punch)> punches, CancellationToken ct = default)
    {
        var list = punches.ToList();
        if (list.Count == 0) return (_, t) => DateOnly.FromDateTime(t);

        var rules = await LoadRulesAsync(db, ct);
        var resolver = await ScheduleResolver.LoadAsync(db, ct);
        var ids = list.Select(p => p.UserId).Distinct().ToList();
        var depOf = await db.Employees.AsNoTracking().Where(e => ids.Contains(e.UserId))
            .ToDictionaryAsync(e => e.UserId, e => e.DepartmentId, ct);

        var map = new Dictionary<(string, DateTime), DateOnly>();
        foreach (var g in list.GroupBy(p => p.UserId))
        {
            var times = g.Select(p => p.Punch).Order().ToList();
            // One day of margin on each side lets a shift that starts the day before the first
            // punch claim it.
            var from = DateOnly.FromDateTime(times[0]).AddDays(-1);
            var to = DateOnly.FromDateTime(times[^1]).AddDays(1);
            var days = new List<DaySchedule>();
            for (var d = from; d <= to; d = d.AddDays(1))
                days.Add(resolver.Resolve(g.Key, depOf.GetValueOrDefault(g.Key), d));

            foreach (var (day, punchesOfDay) in AttendanceCalculator.AssignToDays(times, days, rules))
                foreach (var t in punchesOfDay)
                    map[(g.Key, t)] = day;
        }
        // Keys use the exact timestamp. Unknown pairs fall back to the calendar date.
        return (u, t) => map.TryGetValue((u, t), out var d) ? d : DateOnly.FromDateTime(t);
    }

    /// <summary>
    /// Estado E/S efectivo de cada marca con estado automático (<see cref="PunchState.Unknown"/>),
    /// inferido sobre las marcas del día de jornada al que pertenece y según el modo de
    /// descanso del turno de ese día. Clave = Id de la marca.
    /// Las marcas con estado manual no se tocan.
    /// </summary>
    public static async Task<Dictionary<long, PunchState>> EffectiveStatesAsync(
        CyriLinDbContext db, IEnumerable<(long Id, string UserId, DateTime Timestamp, PunchState State)> punches,
        CancellationToken ct = default)
    {
        var list = punches.ToList();
        // Every input Id starts with its own state, so manual punches come back unchanged and only
        // Auto ones are overwritten below. Duplicate Ids in the input make ToDictionary throw.
        var result = list.ToDictionary(p => p.Id, p => p.State);
        if (list.All(p => p.State != PunchState.Unknown))
            return result;

        var users = list.Where(p => p.State == PunchState.Unknown).Select(p => p.UserId).Distinct().ToList();
        // The list is non-empty here, since an empty list returned above. The window runs from
        // midnight of the day before the earliest punch to midnight two days after the latest, so
        // adjacent overnight punches are loaded.
        var min = DateOnly.FromDateTime(list.Min(p => p.Timestamp)).AddDays(-1).ToDateTime(TimeOnly.MinValue);
        var max = DateOnly.FromDateTime(list.Max(p => p.Timestamp)).AddDays(2).ToDateTime(TimeOnly.MinValue);

        // Las E/S automáticas se deciden sobre la SECUENCIA CRUDA del día (todas)...
        var raws = await db.AttendanceLogs.AsNoTracking()
            .Where(a => users.Contains(a.UserId) && a.Timestamp >= min && a.Timestamp < max)
            .Select(a => new { a.Id, a.UserId, a.Timestamp, a.State })
            .ToListAsync(ct);

        var rules = await LoadRulesAsync(db, ct);
        var resolver = await ScheduleResolver.LoadAsync(db, ct);
        var depOf = await db.Employees.AsNoTracking().Where(e => users.Contains(e.UserId))
            .ToDictionaryAsync(e => e.UserId, e => e.DepartmentId, ct);

        foreach (var g in raws.GroupBy(r => r.UserId))
        {
            // Id breaks ties between equal timestamps, so the sequence given to the inference is
            // stable between runs.
            var ordered = g.OrderBy(r => r.Timestamp).ThenBy(r => r.Id).ToList();
            var from = DateOnly.FromDateTime(ordered[0].Timestamp).AddDays(-1);
            var to = DateOnly.FromDateTime(ordered[^1].Timestamp).AddDays(1);
            var days = new List<DaySchedule>();
            for (var d = from; d <= to; d = d.AddDays(1))
                days.Add(resolver.Resolve(g.Key, depOf.GetValueOrDefault(g.Key), d));

            // ...y la asignación al día de jornada es la MISMA del motor de asistencia,
            // no una aproximación por fecha de calendario.
            var dayOf = new Dictionary<DateTime, DateOnly>();
            // Duplicate timestamps are sent once. Identical times always land on the same shift
            // day through dayOf.
            foreach (var (day, punchesOfDay) in AttendanceCalculator.AssignToDays(
                         ordered.Select(r => r.Timestamp).Distinct().ToList(), days, rules))
                foreach (var t in punchesOfDay)
                    dayOf[t] = day;

            // Punches that were not assigned fall back to their calendar date.
            DateOnly Day(DateTime t) => dayOf.TryGetValue(t, out var d) ? d : DateOnly.FromDateTime(t);
            foreach (var day in ordered.GroupBy(r => Day(r.Timestamp)))
            {
                var onDay = day.ToList();
                // Null when that day has no schedule or no shift.
                var mode = days.FirstOrDefault(d => d.Date == day.Key)?.Shift?.BreakMode;
                // The inferred list is read by index against onDay, so it must match onDay in
                // length and order.
                var inferred = PunchLabels.Infer(onDay.Select(r => r.State).ToList(), mode);
                for (int i = 0; i < onDay.Count; i++)
                    if (result.ContainsKey(onDay[i].Id)) result[onDay[i].Id] = inferred[i];
            }
        }
        return result;
    }
}
