using Microsoft.EntityFrameworkCore;
using CyriLin.Contracts;
using CyriLin.Core.Abstractions;
using CyriLin.Data;
using CyriLin.Data.Attendance;
using CyriLin.Data.Mobile;

namespace CyriLin.Api.Endpoints;

/// <summary>
/// A punch as the endpoints read it: the log row, its clock and, for a punch from the app, its
/// evidence (position, photo, zone, site).
/// </summary>
public sealed record PunchRow(long Id, string UserId, DateTime Timestamp, int DeviceId, string? Device,
    VerifyMode VerifyMode, PunchState State, double? Lat, double? Lon, bool Photo, bool Out, string? Site,
    bool Offline, double? Distance, double? Radius, double? Accuracy, bool Suspicious);

/// <summary>Marcas de los relojes y de la app, para supervisión.</summary>
public static class PunchEndpoints
{
    /// <summary>
    /// Punches from <paramref name="from"/> through the whole day of <paramref name="to"/>, by
    /// time and id. <paramref name="ack"/>: true only punches accepted inside their zone (and
    /// those from clocks), false only the ones made outside it; null all.
    /// </summary>
    public static async Task<List<PunchRow>> QueryPunches(CyriLinDbContext db, DateTime from, DateTime to,
        int? deviceId, string? userId, bool? ack, int? skip, int? take, CancellationToken ct)
    {
        var end = to.Date.AddDays(1);
        var q = db.AttendanceLogs.AsNoTracking().Where(a => a.Timestamp >= from && a.Timestamp < end);
        if (deviceId is { } d) q = q.Where(a => a.DeviceId == d);
        if (!string.IsNullOrWhiteSpace(userId)) q = q.Where(a => a.UserId == userId);
        if (ack is { } accepted)
            q = q.Where(a => db.PunchEvidence.Any(x => x.AttendanceLogId == a.Id && x.OutOfZone) != accepted);
        q = q.OrderBy(a => a.Timestamp).ThenBy(a => a.Id);
        if (skip is { } s) q = q.Skip(s);
        if (take is { } t) q = q.Take(t);
        // The page is cut on the log alone; the joins can lose its order, so it is sorted again.
        return (await Rows(db, q).ToListAsync(ct)).OrderBy(r => r.Timestamp).ThenBy(r => r.Id).ToList();
    }

    /// <summary>The punches with these ids, with their site and evidence.</summary>
    public static Task<List<PunchRow>> LoadSitesAsync(CyriLinDbContext db, long[] ids, CancellationToken ct)
        => Rows(db, db.AttendanceLogs.AsNoTracking().Where(a => ids.Contains(a.Id))).ToListAsync(ct);

    private static IQueryable<PunchRow> Rows(CyriLinDbContext db, IQueryable<Core.Entities.AttendanceLog> logs) =>
        from a in logs
        join x in db.PunchEvidence on a.Id equals x.AttendanceLogId into evidence
        from x in evidence.DefaultIfEmpty()
        join s in db.Sites on x.SiteId equals s.Id into sites
        from s in sites.DefaultIfEmpty()
        select new PunchRow(a.Id, a.UserId, a.Timestamp, a.DeviceId, a.Device!.Name, a.VerifyMode, a.State,
            x == null ? null : x.Latitude, x == null ? null : x.Longitude,
            x != null && x.PhotoBase64 != null, x != null && x.OutOfZone, s == null ? null : s.Name,
            x != null && x.CapturedOffline, x == null ? null : x.DistanceMeters,
            s == null ? null : s.RadiusMeters, x == null ? null : x.AccuracyMeters,
            x != null && x.Suspicion != null);

    public static void MapPunchEndpoints(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/punches")
            .WithTags("Marcas")
            .RequireAuthorization("lectura");

        group.MapGet("/", async (CyriLinDbContext db, CompanyClock clock, DateOnly? desde, DateOnly? hasta,
            int? relojId, string? empleado, bool? aceptada, int? pagina, int? tamano, CancellationToken ct) =>
        {
            var from = desde ?? clock.Today;
            var to = hasta ?? from;
            if (to < from) return EmployeeEndpoints.Validation("hasta", Core.Localization.L.T("La fecha final debe ser posterior a la inicial."));
            var (page, size) = EmployeeEndpoints.Paging(pagina, tamano);

            var rows = await QueryPunches(db, from.ToDateTime(TimeOnly.MinValue), to.ToDateTime(TimeOnly.MinValue),
                relojId, empleado?.Trim(), aceptada, (page - 1) * size, size, ct);
            // Automatic states are shown as the attendance engine reads them.
            var states = await AttendanceEngine.EffectiveStatesAsync(db,
                rows.Select(r => (r.Id, r.UserId, r.Timestamp, r.State)).ToList(), ct);
            var names = await Punches.EntityNamesAsync(db, ct);
            return Results.Ok(rows.Select(r => Punches.ToDto(r with { State = states.GetValueOrDefault(r.Id, r.State) }, names))
                .ToList());
        })
        .WithSummary("Marcas de un rango de fechas (por defecto hoy), por reloj, empleado y zona, en orden de fecha y hora.")
        .ProducesValidationProblem()
        .Produces<List<PunchDto>>();

        group.MapGet("/{id:long}", async (long id, CyriLinDbContext db, CancellationToken ct) =>
        {
            var row = (await LoadSitesAsync(db, [id], ct)).SingleOrDefault();
            if (row is null)
                return Results.Problem(Core.Localization.L.T("La marca no existe."), statusCode: 404);
            // An automatic state is shown as the attendance engine reads it, as in the list.
            var states = await AttendanceEngine.EffectiveStatesAsync(db, [(row.Id, row.UserId, row.Timestamp, row.State)], ct);
            return Results.Ok(Punches.ToDto(row with { State = states.GetValueOrDefault(row.Id, row.State) },
                await Punches.EntityNamesAsync(db, ct)));
        })
        .WithSummary("Una marca, con su evidencia si vino de la app.")
        .Produces<PunchDto>().ProducesProblem(404);
    }
}

/// <summary>Conversión de las filas de marcas al contrato.</summary>
public static class Punches
{
    /// <summary>Employee names by code.</summary>
    public static Task<Dictionary<string, string>> EntityNamesAsync(CyriLinDbContext db, CancellationToken ct)
        => db.Employees.AsNoTracking().ToDictionaryAsync(e => e.UserId, e => e.Name, ct);

    /// <summary>
    /// A punch whose code matches no employee gets an empty name. The zone is doubtful when the
    /// GPS accuracy reaches across the site's edge.
    /// </summary>
    public static PunchDto ToDto(PunchRow r, IReadOnlyDictionary<string, string> names) => new(
        r.Id, r.UserId, names.GetValueOrDefault(r.UserId) ?? "", r.Timestamp, r.DeviceId, r.Device,
        r.VerifyMode, r.State, r.Lat, r.Lon, r.Photo, r.Out, r.Site, r.Offline, r.Distance,
        r.Suspicious, SelfService.IsDoubtful(r.Distance, r.Radius, r.Accuracy));
}
