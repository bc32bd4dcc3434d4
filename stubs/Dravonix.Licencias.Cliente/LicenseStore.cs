// Stand-in for LicenseStore and ILicenseSecretStore of the licence client package Dravonix.Licencias.Cliente
// (not served by NuGet): where the token and the key are kept. The token lies in a JSON file
// ({"token": "..."}) at the given path; the key is a secret, kept by the product's secret store.
using System.Text.Json;

namespace Dravonix.Licencias.Cliente;

/// <summary>Keeps the licence's secrets; a null value removes one.</summary>
public interface ILicenseSecretStore
{
    string? Read(string name);
    void Write(string name, string? value);
}

/// <summary>What is stored on this machine.</summary>
public sealed record StoredLicense(string? Token, string? Key);

public sealed class LicenseStore(string path, ILicenseSecretStore secrets)
{
    internal const string KeySecret = "license.key";

    /// <summary>An unreadable file counts as no token.</summary>
    public StoredLicense Load()
    {
        string? token = null;
        if (File.Exists(path))
        {
            try { token = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(path), LicenseToken.Json)?.Token; }
            catch (JsonException) { }
        }
        return new StoredLicense(token, secrets.Read(KeySecret));
    }
}
