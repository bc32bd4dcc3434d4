using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using CyriLin.Contracts;
using CyriLin.Core;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Attendance;
using CyriLin.Data.Mobile;
using CyriLin.Data.Reports;
using CyriLin.Data.Schedules;

namespace CyriLin.Api.Endpoints;

/// <summary>
/// Endpoints de autoservicio: el empleado autenticado ve y opera sobre SUS propios datos.
///
/// Todos resuelven el empleado desde el claim <c>employee_id</c> del token y nunca aceptan un identificador
/// en el cuerpo de la petición. Esa es la invariante de seguridad: un empleado jamás marca ni ve marcas de otro.
/// </summary>
public static class SelfEndpoints
{
    /// <summary>Claim del JWT que liga el empleado del reloj al usuario del sistema.</summary>
    public const string EmployeeClaim = "employee_id";

    /// <summary>Rango máximo de consulta del autoservicio.</summary>
    public const int MaxRangeDays = 62; // dos quincenas cómodas; evita consultas desmedidas.

    private static string Me(ClaimsPrincipal user) =>
        user.FindFirst(EmployeeClaim)!.Value; // la política de autoservicio garantiza la presencia del claim

    /// <summary>La app muestra la hora del SERVIDOR, no la del teléfono del empleado (un celular mal en hora no debe alterar nada).</summary>
    public static ServerTimeResponse ServerTime(CompanyClock clock, IConfiguration config) =>
        new(clock.Now, DateTime.UtcNow, config["Api:TimeZone"] ?? TimeZoneInfo.Local.Id);

    /// <summary>Registra la ruta <c>/hora</c> y las rutas de autoservicio bajo <c>/yo</c>.</summary>
    public static void MapSelfEndpoints(this RouteGroupBuilder api)
    {
        // Hora del servidor: sin tocar la base.
        api.MapGet("/hora", (CompanyClock clock, IConfiguration config) => Results.Ok(ServerTime(clock, config)))
            .WithTags("Autoservicio")
            .WithSummary("Hora del servidor en la zona de la empresa (la app la muestra en lugar de la del teléfono).")
            .RequireAuthorization()
            .Produces<ServerTimeResponse>();

        // Only this group requires the "autoservicio" policy that Me counts on for the claim;
        // /hora requires mere authentication, so it must never call Me.
        var group = api.MapGroup("/yo")
            .WithTags("Autoservicio")
            .RequireAuthorization("autoservicio");

        group.MapGet("/config", async (ClaimsPrincipal user, CyriLinDbContext db,
            CompanyClock clock, IConfiguration config, CancellationToken ct) =>
        {
            var id = Me(user);
            var emp = await db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.UserId == id, ct);
            if (emp is null) return EmployeeEndpoints.NotFound(id);

            // Sitios donde PUEDE marcar, listos para pintarlos en el mapa.
            var settings = await Geofences.LoadSettingsAsync(db, ct);
            var sites = await Geofences.SitesForAsync(db, id, ct);
            return Results.Ok(new MobileConfigResponse(
                settings.PhotoRequired, settings.GeofenceMode, settings.MaxAccuracyMeters,
                sites.Select(x => new SiteDto(x.Id, x.Name, x.Latitude, x.Longitude, x.RadiusMeters)).ToList(),
                ServerTime(clock, config),
                emp.UserId, emp.Name));
        })
        .WithSummary("Lo que la app necesita para marcar: foto obligatoria, geocerca, precisión GPS, sitios y hora del servidor.")
        .Produces<MobileConfigResponse>();

        group.MapGet("/marcas", async (ClaimsPrincipal user, CyriLinDbContext db, CompanyClock clock,
            DateOnly? desde, DateOnly? hasta, CancellationToken ct) =>
        {
            var id = Me(user);
            var (defFrom, defTo) = ReportPeriods.Range(ReportPeriod.Fortnight, clock.Today);
            var from = desde ?? defFrom;
            var to = hasta ?? defTo;
            // Validated after the defaults are applied, so a single supplied bound can still
            // exceed the range against the other default.
            var rangeError = Range(from, to);
            if (rangeError is not null) return rangeError;

            // Mismas reglas de estado que el endpoint de supervisión, pero SIEMPRE para el propio empleado.
            var f = from.ToDateTime(TimeOnly.MinValue);
            // Both bounds are passed as midnight of their dates; whether the whole last day is
            // included depends on QueryPunches.
            var t = to.ToDateTime(TimeOnly.MinValue);
            var punches = await PunchEndpoints.QueryPunches(db, f, t, null, id, ack: null, null, null, ct);
            var name = await db.Employees.AsNoTracking()
                .Where(e => e.UserId == id).Select(e => e.Name).FirstOrDefaultAsync(ct);
            // Falls back to the stored state for any punch the resolver gives no state for.
            var states = await AttendanceEngine.EffectiveStatesAsync(db,
                punches.Select(r => (r.Id, id, r.Timestamp, r.State)).ToList(), ct);

            // Id breaks ties between punches with the same timestamp so the order is stable.
            return Results.Ok(punches.OrderBy(r => r.Timestamp).ThenBy(r => r.Id)
                .Select(r => new PunchDto(r.Id, id, name, r.Timestamp, r.DeviceId, r.Device, r.VerifyMode,
                    states.GetValueOrDefault(r.Id, r.State), r.Lat, r.Lon, r.Photo, r.Out, r.Site, r.Offline,
                    null, false, false))
                .ToList());
        })
        .WithSummary("Mis marcas (de los relojes y de la app), por fecha y hora ascendente. Por defecto las últimas 2 semanas.")
        .ProducesValidationProblem()
        .Produces<List<PunchDto>>();

        group.MapGet("/resumen", async (ClaimsPrincipal user, CyriLinDbContext db, CompanyClock clock,
            DateOnly? desde, DateOnly? hasta, CancellationToken ct) =>
        {
            var id = Me(user);
            var (defFrom, defTo) = ReportPeriods.Range(ReportPeriod.Fortnight, clock.Today); // por defecto, la quincena actual
            var from = desde ?? defFrom;
            var to = hasta ?? defTo;
            var rangeError = Range(from, to);
            if (rangeError is not null) return rangeError;

            // Calculado en el servidor (FirstLastReport), nunca por la app: evita que cada cliente reimplemente la regla.
            var result = await FirstLastReport.RunAsync(db,
                from.ToDateTime(TimeOnly.MinValue), to.ToDateTime(TimeOnly.MinValue), deviceId: null, employee: id, ct);

            // Rows are filtered to this employee again even though the report was already run for
            // that employee only.
            var rows = result.Rows.Where(x => x.UserId == id)
                .Select(x => new FirstLastRowDto(x.UserId, x.Name, x.Date, x.First, x.Last,
                    x.Punches, (int)x.Total.TotalMinutes, x.TotalText, x.Devices)).ToList();

            // Each day's minutes were already truncated, so 7h59m50s counts as 479, and the period
            // total is the sum of those truncated values.
            var totalMinutes = rows.Sum(d => d.TotalMinutes);
            // Worked days are the days with punches; open days are those with no last punch.
            return Results.Ok(new MySummaryResponse(from, to, rows, totalMinutes, FirstLastReport.Hours(TimeSpan.FromMinutes(totalMinutes)),
                rows.Count, rows.Count(d => !d.Last.HasValue)));
        })
        .WithSummary("Mi resumen del período (por defecto la quincena actual): primera y última marca por día y total de horas.")
        .ProducesValidationProblem()
        .Produces<MySummaryResponse>();

        group.MapGet("/hoy", async (ClaimsPrincipal user, CyriLinDbContext db, CompanyClock clock, CancellationToken ct) =>
        {
            var day = await SelfService.TodayAsync(db, Me(user), clock.Now, ct);
            return Results.Ok(day);
        })
        .WithSummary("Mi jornada actual: turno, marcas de hoy, marca sugerida (entrada, salida a comer, regreso, salida) y opciones.")
        .Produces<MyDayResponse>();

        group.MapGet("/historial", async (ClaimsPrincipal user, CyriLinDbContext db, CompanyClock clock,
            int? dias, CancellationToken ct) =>
        {
            // Out-of-range values are clamped, not rejected: 0 or negative becomes 1 and 100
            // becomes 62. With n = 14 the window starts 13 days before today and includes today.
            var n = Math.Clamp(dias ?? 14, 1, MaxRangeDays);
            var today = clock.Today;
            var history = await SelfService.HistoryAsync(db, Me(user), today.AddDays(1 - n), today, clock.Now, ct);
            return Results.Ok(history);
        })
        .WithSummary("Mi historial (14 días por defecto) con el estado de cada día calculado con el motor de los reportes, y los indicadores de la semana.")
        .Produces<MyHistoryResponse>();

        group.MapGet("/horario", async (ClaimsPrincipal user, CyriLinDbContext db,
            CompanyClock clock, DateOnly? desde, CancellationToken ct) =>
        {
            // Por defecto la semana actual (lunes a domingo).
            var monday = desde ?? ScheduleResolver.WeekStart(clock.Today);
            // A given desde is used as is, not moved to Monday, so a Wednesday yields Wednesday to
            // Tuesday.
            var schedule = await SelfService.ScheduleAsync(db, Me(user), monday, monday.AddDays(6), ct);
            return Results.Ok(schedule);
        })
        .WithSummary("Mi horario de la semana (lunes a domingo; por defecto la actual).")
        .Produces<MyScheduleResponse>();

        // POST /yo/marcar: marcar entrada/salida desde el propio teléfono. El empleado se toma SIEMPRE del token
        // — no hay forma de marcar por otro desde aquí — y pasa por las mismas barreras que cualquier marca: foto
        // obligatoria si la empresa lo exige y geocerca. Idempotente por ClientId: la cola sin conexión del
        // teléfono puede reenviarla sin duplicar.
        group.MapPost("/marcar", async (SelfPunchRequest req, ClaimsPrincipal user, CyriLinDbContext db,
            CompanyClock clock, IConfiguration config, CancellationToken ct) =>
        {
            var id = Me(user);

            // 1) El empleado debe existir y estar activo (un empleado borrado no marca).
            var emp = await db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.UserId == id, ct);
            if (emp is null) return EmployeeEndpoints.NotFound(id);
            // An inactive employee is refused before any timestamp, photo or GPS check.
            if (!emp.IsActive) return EmployeeEndpoints.Conflict(L.T("El empleado está inactivo: no puede marcar."));

            // 2) La marca es de HOY según la zona de la EMPRESA — un teléfono con la hora mal no puede marcar otro día (ni, por tanto, otra quincena).
            var when = req.CapturedAt ?? clock.Now;
            // An offline punch queued before midnight and sent after it is refused rather than
            // filed under another day.
            if (DateOnly.FromDateTime(when) != clock.Today)
                return EmployeeEndpoints.Validation("capturedAt", L.T("Solo se puede marcar la jornada de hoy."));
            // JSON can bind any integer to the enum, so undefined values are rejected here.
            if (!Enum.IsDefined(req.State))
                return EmployeeEndpoints.Validation("state", L.T("Tipo de marca no válido."));

            // 3) La empresa exige foto del celular: sin ella NO hay marca (es la prueba de quién marcó).
            var settings = await Geofences.LoadSettingsAsync(db, ct);
            var photo = Photos.TrimOrNull(req.PhotoBase64);
            if (settings.PhotoRequired)
            {
                if (photo is null) return EmployeeEndpoints.Unprocessable(L.T("La foto es obligatoria: tu empresa exige una foto en cada marca."));
                if (PhotoValidator.Validate(photo) is { } photoError) return photoError;
            }

            // 4) Prueba de localización del marcaje: si en el teléfono el GPS no resolvió, NO se registra la marca.
            // A coordinate the phone did not send binds as 0, and 0,0 lies at sea.
            if (req.Latitude == 0 && req.Longitude == 0)
                return EmployeeEndpoints.Unprocessable(L.T("No se pudo obtener tu ubicación GPS: activa la ubicación e inténtalo de nuevo."));

            // 4bis) Precisión GPS: lo impreciso invalida. Si el teléfono NO informa su precisión, la exigencia se aplica igual.
            if (Geofences.ExceedsMaxAccuracy(req.AccuracyMeters, settings.MaxAccuracyMeters))
                return EmployeeEndpoints.Unprocessable(Geofences.AccuracyMessage(req.AccuracyMeters, settings.MaxAccuracyMeters,
                    "No se registró la marca: la ubicación del teléfono es imprecisa (precisión de ±{0} m, mayor a los ±{1} m que se exigen). Mueve el celular a un área abierta o espera y repite la marca."));

            // 5) Geocerca: se evalúa en el SERVIDOR contra los sitios del empleado (la app solo lo pinta). Fuera de
            //    zona la marca se registra igual, pero queda MARCADA como fuera de zona y el supervisor decide.
            var allowed = await Geofences.SitesForAsync(db, id, ct);
            // A null result means the employee has no sites, which is distinct from being outside
            // them.
            var fence = allowed.Count == 0 ? null : Geofences.Check(req.Latitude, req.Longitude, allowed);
            if (fence is null) return EmployeeEndpoints.Unprocessable(L.T("No hay sitios asignados a tu empleado: pide a tu administrador que te asigne uno."));

            // All phone punches share one mobile device row, so the ClientId index spans every
            // employee, which is why a repeated ClientId can belong to someone else.
            var device = await Geofences.EnsureMobileDeviceAsync(db, ct);
            var log = new AttendanceLog
            {
                DeviceId = device.Id,
                UserId = id,                       // marcaje propio, trazado al empleado
                Timestamp = when,
                VerifyMode = VerifyMode.Unknown,   // la app no pasa por un método del reloj
                State = req.State,
                DownloadedUtc = DateTime.UtcNow,   // hora del servidor (sin confiar en el teléfono)
                Device = device,
            };
            var evidence = new PunchEvidence
            {
                AttendanceLog = log,
                Latitude = req.Latitude,
                Longitude = req.Longitude,
                OutOfZone = !fence.Inside,
                OutOfZoneReason = fence.Inside ? null : req.OutOfZoneReason?.Trim(),
                PhotoBase64 = photo,
                SiteId = fence.Site?.Id,
                DistanceMeters = fence.DistanceMeters,
                CapturedOffline = req.CapturedAt is not null,
                AccuracyMeters = req.AccuracyMeters,
                Suspicion = await SelfService.SuspicionAsync(db, id, when, req.Latitude, req.Longitude,
                    req.MockLocation, req.ClientWarnings, ct),
                ClientId = req.ClientId,
            };
            db.AttendanceLogs.Add(log);
            db.PunchEvidence.Add(evidence);

            // Only a constraint violation with a ClientId is treated as a retry; any other save
            // failure propagates unchanged.
            try { await db.SaveChangesAsync(ct); }
            catch (DbUpdateException ex) when (evidence.ClientId is not null && SqliteWriteGate.IsConstraintViolation(ex))
            {
                // Reintento de la cola offline con el mismo ClientId: el índice único ganó. La repetición
                // devuelve la marca ya registrada sin duplicar.
                db.ChangeTracker.Clear();
                var cid = evidence.ClientId;
                // FirstAsync assumes the violated constraint was the ClientId index; if another
                // constraint failed, no row matches and it throws.
                var existingId = await db.PunchEvidence.AsNoTracking()
                    .Where(p => p.ClientId == cid)
                    .Select(p => p.AttendanceLogId)
                    .FirstAsync(ct);
                var dup = await PunchDtoAsync(db, existingId, ct);
                // A repeat from the same employee returns 200 instead of 201; a ClientId held by
                // another employee gets 409 without exposing that punch.
                return dup.UserId == id
                    ? Results.Ok(new SelfPunchResponse(dup, L.T("Esta marca ya estaba registrada (reintento de la cola offline)."), Duplicate: true))
                    : EmployeeEndpoints.Conflict(L.F("El ClientId {0} ya está usado en otro cliente. Usa un GUID nuevo por marca.", evidence.ClientId));
            }

            // log.Id is only populated after the successful save.
            var dto = await PunchDtoAsync(db, log.Id, ct);
            // Outside the fence the punch is still stored and returns 201, flagged out of zone, with
            // a message that says so.
            return Results.Created($"/api/v1/punches/{dto.Id}", new SelfPunchResponse(dto, Message(fence, dto)));
        })
        .WithSummary("Marcar entrada o salida desde el teléfono: GPS obligatorio, foto si se exige, geocerca y cola sin conexión (ClientId).")
        .Produces<SelfPunchResponse>(StatusCodes.Status201Created)
        .Produces<SelfPunchResponse>(StatusCodes.Status200OK)
        .ProducesValidationProblem()
        .ProducesProblem(StatusCodes.Status422UnprocessableEntity)
        .ProducesProblem(StatusCodes.Status409Conflict);
    }

    private static IResult? Range(DateOnly from, DateOnly to)
    {
        if (to < from) return Results.ValidationProblem(new Dictionary<string, string[]>
            { ["hasta"] = [L.T("La fecha final debe ser posterior a la inicial.")] });
        // Both ends count. 1 March to 1 May gives 61 + 1 = 62 days and passes, while 2 May gives
        // 63 and fails. A single day (from equals to) gives 1.
        return to.DayNumber - from.DayNumber + 1 > MaxRangeDays
            ? Results.ValidationProblem(new Dictionary<string, string[]>
                { ["hasta"] = [L.F("El rango máximo es de {0} días.", MaxRangeDays)] })
            : null;
    }

    /// <summary>What the phone shows after a punch: out of zone with the distance, offline, or the time.</summary>
    private static string Message(GeofenceCheck fence, PunchDto dto) =>
        !fence.Inside ? L.F("Marca registrada fuera de zona: a {0:N0} m de {1}.", fence.DistanceMeters, fence.Site?.Name)
        : dto.CapturedOffline ? L.T("Marca sin conexión registrada.")
        : L.F("Marca registrada a las {0:HH:mm}.", dto.Timestamp);

    /// <summary>
    /// Single throws unless exactly one row comes back for the id.
    /// </summary>
    private static async Task<PunchDto> PunchDtoAsync(CyriLinDbContext db, long id, CancellationToken ct) =>
        Punches.ToDto((await PunchEndpoints.LoadSitesAsync(db, [id], ct)).Single(), await Punches.EntityNamesAsync(db, ct));
}
