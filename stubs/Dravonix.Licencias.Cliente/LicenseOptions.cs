// Stand-in for LicenseOptions of the licence client package Dravonix.Licencias.Cliente (not served by NuGet):
// the settings the product passes in (BiometricoLicense.Options).
namespace Dravonix.Licencias.Cliente;

public sealed class LicenseOptions
{
    /// <summary>Product code a token must carry.</summary>
    public string SoftwareCode { get; init; } = "";
    /// <summary>Licence server address. The stand-in client never calls it.</summary>
    public Uri? BaseAddress { get; init; }
    /// <summary>Running version ("M.m.B"), sent with every request.</summary>
    public string Version { get; init; } = "";
    /// <summary>Major version a token must carry.</summary>
    public int VersionMajor { get; init; }
    /// <summary>Days before the revalidation date from which <see cref="LicenseManager.ShouldRevalidate"/> is true.</summary>
    public int WarnDaysLeft { get; init; }
    /// <summary>Public key (EC P-256, PEM) that every token's signature is checked against.</summary>
    public string PublicKeyPem { get; init; } = "";
}
