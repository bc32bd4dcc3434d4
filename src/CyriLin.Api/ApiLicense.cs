using Microsoft.Extensions.Configuration;
using CyriLin.Contracts;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Licensing;
using Dravonix.Licencias.Cliente;

namespace CyriLin.Api;

/// <summary>
/// El criterio de acceso del API con el detalle y la lectura cacheada del
/// estado de la licencia.
/// </summary>
public sealed class ApiLicense
{
    /// <summary>
    /// Within these 30 seconds every request reuses the last result, so a licence change can take
    /// up to 30 s to show.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);
    private readonly bool _bypass;
    private readonly LicenseOptions _options;
    private SharedLicenseStatus? _last;
    private DateTime _lastAt;

    public ApiLicense(IConfiguration config)
    {
        // The bypass needs both the product's developer flag and Licencia:Exigir false or absent.
        // Setting Licencia:Exigir to true enforces the check.
        _bypass = BiometricoLicense.DeveloperBypass
                  && !config.GetValue<bool>("Licencia:Exigir");
        _options = BiometricoLicense.Options(
            server: null,
            publicKeyPem: TestPublicKey(config),
            version: null);
    }

    /// <summary>
    /// Clave pública de prueba (PEM). Sin ella, el cliente usa la del propio
    /// producto.
    /// </summary>
    private static string? TestPublicKey(IConfiguration config)
        => null;

    /// <summary>
    /// El API consulta la licencia como mucho una vez cada <see cref="CacheFor"/>,
    /// pase lo que pase con las peticiones entrantes.
    /// </summary>
    public async Task<SharedLicenseStatus> CheckAsync(
        IServiceProvider services, CancellationToken ct)
    {
        // _last is read once into a local so that the test and the return see the same value.
        var cached = _last;
        if (cached is not null && DateTime.UtcNow - _lastAt < CacheFor)
            return cached;

        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<CyriLinDbContext>();
        // A registered TimeProvider lets tests fix the clock. Without one, the system clock is
        // used.
        var now = services.GetService<TimeProvider>()?.GetUtcNow()
                  ?? DateTimeOffset.UtcNow;

        _last = await SharedLicense.CheckAsync(db, _options, now,
            bypass: _bypass, ct: ct);
        // The cache window starts when the check finishes, measured on the system clock and not
        // the TimeProvider.
        _lastAt = DateTime.UtcNow;
        return _last;
    }

    /// <summary>Estado de negocio de la sesión.</summary>
    public async Task<LicenseStatusDto> DtoAsync(IServiceProvider services,
        CancellationToken ct)
    {
        var s = await CheckAsync(services, ct);
        // A blocked licence overrides the expiry warning. With neither, the message is empty.
        var message = !s.Allowed
            ? LicenseGate.BlockedMessage
            : s.Warn
                ? (s.IsTrial ? L.F("La prueba vence en {0} día(s).", s.DaysLeft)
                             : L.F("La licencia vence en {0} día(s).", s.DaysLeft))
                : "";

        return new LicenseStatusDto(s.Allowed, s.Status.ToString(),
            s.IsTrial, s.DaysLeft, s.Warn, message);
    }
}
