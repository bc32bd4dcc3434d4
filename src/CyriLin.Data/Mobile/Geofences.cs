using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Mobile;

/// <summary>
/// Geocercas para asistencia móvil: cálculo de distancia (Haversine), evaluación de
/// un punto contra el perímetro y carga de la configuración móvil always-on. Estado
/// en base de datos.
/// </summary>
public static class Geofences
{
    private const double EarthRadius = 6_371_000; // metros

    /// <summary>Distancia en metros entre dos coordenadas (Haversine).</summary>
    public static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        double Rad(double d) => d * Math.PI / 180.0;
        double dLat = Rad(lat2 - lat1), dLon = Rad(lon2 - lon1);
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Clamps rounding error that can push the root just above 1, where Asin would return NaN
        // for near-antipodal points.
        return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>Resultado de evaluar un punto: si está dentro de alguna geocerca y la más cercana.</summary>
    public static GeofenceCheck Check(double lat, double lon, IReadOnlyList<Site> sites)
    {
        if (sites.Count == 0) return new GeofenceCheck(null, null, true);   // sin geocercas = permitido
        var nearest = sites
            .Select(s => (s, d: DistanceMeters(lat, lon, s.Latitude, s.Longitude)))
            .OrderBy(x => x.d - x.s.RadiusMeters)
            .First();
        // Only the reported distance is rounded; the inside test uses the exact value.
        return new GeofenceCheck(nearest.s, Math.Round(nearest.d, 1), nearest.d <= nearest.s.RadiusMeters);
    }

    /// <summary>
    /// Whether a GPS reading is too imprecise: a limit of 0 means none, and with a limit set a
    /// reading that reports no accuracy counts as too imprecise.
    /// </summary>
    public static bool ExceedsMaxAccuracy(double? accuracy, double maxAccuracyMeters)
        => maxAccuracyMeters > 0 && (accuracy is not { } a || a > maxAccuracyMeters);

    /// <summary>
    /// The refusal for an imprecise reading: <paramref name="format"/> gets the reported accuracy
    /// ({0}, "?" when the phone sent none) and the limit ({1}), both in whole metres.
    /// </summary>
    public static string AccuracyMessage(double? accuracy, double maxAccuracyMeters, string format)
        => L.F(format, accuracy is { } a ? a.ToString("N0") : "?", maxAccuracyMeters.ToString("N0"));

    /// <summary>
    /// The virtual device ("api") under which the app's punches are stored, created on first use.
    /// It stays inactive so downloads and clock tasks never try to reach it.
    /// </summary>
    public static async Task<Device> EnsureMobileDeviceAsync(CyriLinDbContext db, CancellationToken ct = default)
    {
        var device = await db.Devices.FirstOrDefaultAsync(d => d.DriverId == MobileDriverId, ct);
        if (device is not null) return device;
        device = new Device { Name = "App móvil / API", DriverId = MobileDriverId, IsActive = false };
        db.Devices.Add(device);
        await db.SaveChangesAsync(ct);
        return device;
    }

    /// <summary>Driver id of the app's virtual device.</summary>
    public const string MobileDriverId = "api";

    /// <summary>Geocercas aplicables a un empleado (las suyas o las de su departamento).</summary>
    public static async Task<List<Site>> SitesForAsync(CyriLinDbContext db, string? employeeId, CancellationToken ct = default)
    {
        int? dep = employeeId == null ? null
            : await db.Employees.AsNoTracking().Where(e => e.UserId == employeeId).Select(e => e.DepartmentId).FirstOrDefaultAsync(ct);
        return await db.Sites.AsNoTracking()
            .Where(s => s.IsActive && s.Assignments.Any(a => a.EmployeeId == employeeId || (dep != null && a.DepartmentId == dep)))
            .OrderBy(s => s.Name).ToListAsync(ct);
    }

    /// <summary>Carga la configuración móvil always-on (fila singleton; valores por defecto si no existe).</summary>
    public static async Task<MobileSettings> LoadSettingsAsync(CyriLinDbContext db, CancellationToken ct = default)
        => await db.MobileSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? new MobileSettings();

    public static async Task SaveSettingsAsync(CyriLinDbContext db, MobileSettings s, CancellationToken ct = default)
    {
        // Forcing Id 1 keeps a single settings row, the one LoadSettingsAsync reads.
        s.Id = 1;
        if (await db.MobileSettings.AnyAsync(x => x.Id == 1, ct)) db.MobileSettings.Update(s);
        else db.MobileSettings.Add(s);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Valida coordenadas "lat,lon" desde un texto.</summary>
    public static bool TryParseCoordinates(string? text, out double lat, out double lon)
    {
        lat = lon = 0;
        // Semicolons and spaces also separate, so "19.4;-99.1" parses, while a decimal comma never
        // does.
        var parts = (text ?? "").Replace(";", ",").Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return false;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        return double.TryParse(parts[0], System.Globalization.NumberStyles.Float, ci, out lat) &&
               double.TryParse(parts[1], System.Globalization.NumberStyles.Float, ci, out lon) &&
               lat is >= -90 and <= 90 && lon is >= -180 and <= 180;
    }
}
