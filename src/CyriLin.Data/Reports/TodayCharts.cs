using CyriLin.Data.Attendance;
using CyriLin.Data.Reports;

namespace CyriLin.Data.Reports;

/// <summary>
/// Datos del tablero de "hoy" (Dashboard): marcaciones por franja de 30 min, total
/// presentes/tarde/ausentes/justificados/pendientes, distribución por departamento y asistencia
/// de los últimos 7 días. Se entrega la jornada como dato (sin lógica en la interfaz), igual que
/// los informes.
/// </summary>
public static class TodayCharts
{
    public static async Task<TodayChartsResult> RunAsync(CyriLinDbContext db, DateTime now, CancellationToken ct = default)
    {
        var today = DateOnly.FromDateTime(now);
        // One engine call covers the seven days ending today inclusive, feeding both today's
        // figures and the trend.
        var week = await AttendanceEngine.RunAsync(db, today.AddDays(-6), today, null, now, ct);
        var todays = week.Where(d => d.Date == today).ToList();

        // Marcaciones de entrada por franja de media hora (05:00 – 09:30), según la marca de entrada.
        var slots = Enumerable.Range(0, 10).Select(i => new TimeOnly(5, 0).AddMinutes(30 * i)).ToList();
        var counts = new int[slots.Count];
        foreach (var d in todays)
        {
            if (d.In is not { } ent) continue;
            var t = TimeOnly.FromDateTime(ent);
            // TimeOnly subtraction wraps past midnight, so times before 05:00 are dropped by the
            // range check, not by idx. Example: 07:45 gives 165 minutes, so idx 5 (slot 07:30);
            // 10:00 gives idx 10 and is dropped.
            var idx = (int)Math.Floor((t - new TimeOnly(5, 0)).TotalMinutes / 30);
            if (t >= new TimeOnly(5, 0) && idx < slots.Count) counts[idx]++;
        }
        var byHour = slots.Select((b, i) => new ChartPoint(b.ToString("HH:mm"), counts[i])).ToList();
        // This is the most common scheduled start among people with a shift who clocked in. It is
        // null when nobody did.
        var firstBucket = todays.Where(d => d.In is not null && d.ScheduledStart is not null).GroupBy(d => d.ScheduledStart!.Value.ToString("HH:mm"))
            .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

        // Totales del día (mismo cálculo de estado que el analítico).
        var onTime = 0; var late = 0; var absent = 0; var excused = 0; var pending = 0;
        foreach (var d in todays)
        {
            // Excused and Absent take precedence over punches. A day without an entry counts only
            // if Pending.
            if (d.Status == DayStatus.Excused) excused++;
            else if (d.Status == DayStatus.Absent) absent++;
            else if (d.In is null) { if (d.Status == DayStatus.Pending) pending++; }
            else { if (d.LateMinutes > 0) late++; else onTime++; }
        }

        // Only an empty department name shows as "—". Only the eight largest by expected staff are
        // kept.
        var byDepartment = todays.Where(d => d.Department is not null).GroupBy(d => d.Department ?? "")
            .Select(g => new DepartmentAttendance(g.Key.Length == 0 ? "—" : g.Key, g.Count(d => d.Status == DayStatus.Worked), g.Count()))
            .OrderByDescending(x => x.Expected).Take(8).ToList();

        // Últimos 7 días de asistencia (presentes = con marca de entrada).
        var trend = Enumerable.Range(0, 7).Select(i => today.AddDays(i - 6))
            .Select(day => new ChartPoint(day.ToString("dd/MM"), week.Count(d => d.Date == day && d.In is not null))).ToList();

        return new TodayChartsResult(byHour, firstBucket, onTime, late, absent, excused, pending, byDepartment, trend);
    }
}
