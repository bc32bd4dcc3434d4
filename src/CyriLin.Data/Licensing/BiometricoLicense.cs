using System.Reflection;
using Dravonix.Licencias.Cliente;

namespace CyriLin.Data.Licensing;

/// <summary>Constantes del producto. ÚNICOS lugares donde aparecen; no repetirlas nunca.</summary>
public static class BiometricoLicense
{
    public const string SoftwareCode = "BIOMETRICO";
    /// <summary>Carpeta de datos de la licencia.</summary>
    public const string ProductFolder = "CyriLin";
    public const string StoreUrl = "https://www.tienda-biometrico.example/productos/biometrico";
    public const string SupportEmail = "soporte@tienda-biometrico.example";
    public const string Price = "USD 49.99";
    public const int TrialDays = 30;
    public const int WarnDays = 5;

    /// <summary>Se identifica por el MAYOR: actualizaciones menores siguen válidas.</summary>
    public const int VersionMajor = 1;

    /// <summary>"M.m.BBB". Se usa BUILD y no Revision.</summary>
    public static string AppVersion(Assembly? assembly = null)
    {
        // Falls back to this assembly when there is no entry assembly, so a version is always
        // read.
        var v = (assembly ?? Assembly.GetEntryAssembly() ?? typeof(BiometricoLicense).Assembly).GetName().Version;
        // Build is -1 when the version has only two parts, and Math.Max turns that into 0, so 1.2
        // becomes "1.2.0". The revision part is never included.
        return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    /// <summary>
    /// Any argument left null takes the built-in value, so another server, key or version can be
    /// passed in instead.
    /// </summary>
    public static LicenseOptions Options(Uri? server = null, string? publicKeyPem = null, string? version = null) => new()
    {
        SoftwareCode = SoftwareCode,
        BaseAddress = server ?? new Uri("https://licencias.tienda-biometrico.example/api/v1/licencias/"),
        // Se LEE la versión del ejecutable: nunca escrita a mano.
        Version = version ?? AppVersion(),
        VersionMajor = VersionMajor,
        WarnDaysLeft = WarnDays,
        PublicKeyPem = publicKeyPem ??
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAED8Ts0gB7SQj8AXHa2KQT/B2S+khb\n" +
            "fcD5dsF9qc1qktU7CmJn7tmdK9szYbLkl9sqOZbz0lJDIKOiLlT1sA1vCQ==\n" +
            "-----END PUBLIC KEY-----",
    };

    public static bool DeveloperBypass => false;

    /// <summary>
    /// Only these three statuses allow use. Every other status, including None, Expired,
    /// WrongHardware and Invalid, denies it.
    /// </summary>
    public static bool IsAllowed(LicenseStatus status) => status is LicenseStatus.Valid or LicenseStatus.TrialActive or LicenseStatus.TrialWarning;
}
