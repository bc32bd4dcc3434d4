/*
 * Registers minimal-API GET endpoints for attendance reports, device status and the daily summary
 * on a route group supplied by the caller. The report endpoints fill missing dates from
 * CompanyClock and check the range with CheckRange before any query runs. They then project the
 * report results into contract DTOs. The device endpoint combines the device list with today's
 * punch counts per device, and on request it probes non-push devices over the network. ToDto
 * converts a TodaySummary result for the /hoy endpoint.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using CyriLin.Contracts;
using CyriLin.Core.Localization;
using CyriLin.Data;
using L = CyriLin.Core.Localization.L;
using CyriLin.Data.Attendance;
using CyriLin.Data.Reports;

namespace CyriLin.Api.Endpoints;

public static class ReportEndpoints
{
    /// <summary>
    /// Inclusive day limit enforced by CheckRange. The first report's summary text also states 93,
    /// so change both together.
    /// </summary>
    public const int MaxReportDays = 93;

    /// <summary>
    /// Returns a validation problem keyed on "hasta" when the range is reversed or too long, and
    /// null otherwise, so callers can pattern-match it with `is { } error`. The count includes both
    /// ends: from = to gives 1 day, and Jan 1 to Apr 3 of a non-leap year gives 93 and passes,
    /// while Apr 4 gives 94 and fails.
    /// </summary>
    private static IResult? CheckRange(DateOnly from, DateOnly to)
    {
        if (to < from)
            return Results.ValidationProblem(
                new Dictionary<string, string[]> { ["hasta"] = [L.T("La fecha final debe ser posterior a la inicial.")] });
        if (to.DayNumber - from.DayNumber + 1 > MaxReportDays)
            return Results.ValidationProblem(
                new Dictionary<string, string[]>
                { ["hasta"] = [L.F("El rango máximo es de {0} días.", MaxReportDays)] });
        return null;
    }

    public static void MapReportEndpoints(this RouteGroupBuilder api)
    {
        // All report routes share the "lectura" policy, while the device route uses "admin".
        var group = api.MapGroup("/reportes")
            .WithTags("Reportes")
            .RequireAuthorization("lectura");

        group.MapGet("/primero-ultimo", async (CyriLinDbContext db, CompanyClock clock,
                DateOnly? desde, DateOnly? hasta, int? relojId, string? empleado,
                CancellationToken ct) =>
            {
                var from = desde ?? clock.Today;
                // With no dates the range is today only, and with only desde it is that single
                // day.
                var to = hasta ?? from;
                if (CheckRange(from, to) is { } error) return error;

                // Both bounds are passed as midnight DateTimes, and FirstLastReport decides how
                // the end day is bounded.
                var report = await FirstLastReport.RunAsync(db, from.ToDateTime(TimeOnly.MinValue),
                    to.ToDateTime(TimeOnly.MinValue), relojId, empleado, ct);

                return Results.Ok(new FirstLastResponse(from, to,
                    report.Rows.Select(x => new FirstLastRowDto(x.UserId, x.Name, x.Date, x.First,
                        x.Last, x.Punches, (int)x.Total.TotalMinutes, x.TotalText, x.Devices)).ToList(),
                    report.Totals.Select(x => new FirstLastTotalDto(x.UserId, x.Name, x.Days,
                        x.Punches, (int)x.Total.TotalMinutes, x.TotalText, x.SingleDays)).ToList()));
            })
            .WithSummary(
                "Primera y última marca por persona y día, con totales por persona (máximo 93 días).")
            .Produces<FirstLastResponse>()
            .ProducesValidationProblem();

        group.MapGet("/planilla", async (CyriLinDbContext db, CompanyClock clock,
                DateOnly? desde, DateOnly? hasta, string? empleado, int? departamentoId,
                CancellationToken ct) =>
            {
                // The defaults are the fortnight around today. Each bound can be overridden on its
                // own, and a mixed pair still goes through CheckRange.
                var (defFrom, defTo) = ReportPeriods.Range(ReportPeriod.Fortnight, clock.Today);
                var from = desde ?? defFrom;
                var to = hasta ?? defTo;
                if (CheckRange(from, to) is { } error) return error;

                var filter = new AttendanceFilter(empleado, departamentoId);
                var table = await AttendanceReports.RunAsync(db, AttendanceReportKind.Payroll,
                    from, to, filter, clock.Now, ct);

                return Results.Ok(new ReportResponse(table.Title, table.Subtitle,
                    table.Columns.Select(c => c.Header).ToList(),
                    table.Rows.Select(r => new ReportRowDto(r.Cells, r.Style.ToString())).ToList(),
                    table.Summary));
            })
            .WithSummary(
                "Resumen de planilla por empleado: horas, tardanzas, extras y ausencias " +
                "(por defecto la quincena actual).")
            .Produces<ReportResponse>()
            .ProducesValidationProblem();
    }

    /// <summary>Estado de los relojes: última señal y, con <c>probar=true</c>, si responden en la red en vivo.</summary>
    public static void MapDeviceEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/relojes/estado", async (CyriLinDbContext db, CompanyClock clock,
                bool? probar, CancellationToken ct) =>
            {
                var today = clock.Today.ToDateTime(TimeOnly.MinValue);
                // Devices whose DriverId is "api" are left out of the status list.
                var devices = await db.Devices.AsNoTracking().Where(d => d.DriverId != "api")
                    .OrderBy(d => d.Name).ToListAsync(ct);

                // Counts punches in the half-open window from today's midnight to the next
                // midnight, grouped by device. A device with no punches is absent from the
                // dictionary and reports 0 through GetValueOrDefault.
                var counts = await db.AttendanceLogs.AsNoTracking()
                    .Where(a => a.Timestamp >= today && a.Timestamp < today.AddDays(1))
                    .GroupBy(a => a.DeviceId)
                    .Select(g => new { g.Key, Count = g.Count() })
                    .ToDictionaryAsync(x => x.Key, x => x.Count, ct);

                // UTC is used because it is compared with LastSeenUtc.
                var now = DateTime.UtcNow;
                var list = new List<DeviceStatusDto>();
                foreach (var d in devices)
                {
                    // Null means the state was not determined. A push device counts as online when
                    // its last contact falls within PushOnlineWindow, and a missing LastSeenUtc
                    // gives false. Other devices are probed only when probar is true and the
                    // device is active, with a two-second timeout each. Probes are awaited one
                    // after another, so the worst-case latency grows with the device count.
                    bool? online = null;
                    if (d.IsPush)
                        online = d.LastSeenUtc is { } seen && now - seen <= DeviceToday.PushOnlineWindow;
                    else if (probar == true && d.IsActive)
                        online = await TodaySummary.IsOnlineAsync(d.Host, d.Port,
                            TimeSpan.FromSeconds(2), ct);

                    list.Add(new DeviceStatusDto(d.Id, d.Name, d.Location, d.Host, d.Port, d.Protocol,
                        d.IsActive, d.SerialNumber, d.Model, d.LastSyncUtc, d.LastSeenUtc, online,
                        counts.GetValueOrDefault(d.Id)));
                }
                return Results.Ok(list);
            })
            .WithTags("Relojes")
            .WithSummary(
                "Estado de los relojes: última descarga, última conexión push, marcas de hoy y, " +
                "con probar=true, si responden en la red.")
            .RequireAuthorization("admin")
            .Produces<List<DeviceStatusDto>>();
    }

    public static TodayDto ToDto(TodayResult r) => new(r.Day, r.ActiveEmployees, r.Present,
        r.PunchesToday, r.AbsentCount,
        r.Recent.Select(p => new RecentPunchDto(p.Timestamp, p.UserId, p.Name, p.Device, p.Verify)).ToList(),
        r.Devices.Select(d => new DeviceTodayDto(d.DeviceId, d.Name, d.Punches, d.People,
            d.LastSyncUtc, d.IsPush, d.LastSeenUtc)).ToList(),
        r.Absent.Select(a => new AbsentDto(a.UserId, a.Name)).ToList());

    public static void MapTodayEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/hoy", async (CyriLinDbContext db, CompanyClock clock,
                DateOnly? fecha, int? recientes, CancellationToken ct) =>
            {
                var day = (fecha ?? clock.Today).ToDateTime(TimeOnly.MinValue);
                // recientes defaults to 15 and is clamped to 1..200, so 0 becomes 1 and 500
                // becomes 200.
                var summary = await TodaySummary.RunAsync(db, day, Math.Clamp(recientes ?? 15, 1, 200), ct);
                return Results.Ok(ToDto(summary));
            })
            .WithTags("Hoy")
            .WithSummary("Resumen del día: presentes, ausentes, marcas recientes y marcas por reloj.")
            .RequireAuthorization("lectura")
            .Produces<TodayDto>();
    }
}
