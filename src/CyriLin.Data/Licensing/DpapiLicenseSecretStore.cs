/*
 * Stores each named license secret in its own .dat file under one folder, encrypted through
 * Secrets with the current user's DPAPI scope.
 */
using Dravonix.Licencias.Cliente;
using CyriLin.Data.Diagnostics;

namespace CyriLin.Data.Licensing;

/// <summary>Secretos de la licencia cifrados con DPAPI y atados a ESTE usuario.</summary>
public sealed class DpapiLicenseSecretStore : ILicenseSecretStore
{
    private readonly string _folder;

    public DpapiLicenseSecretStore(string folder) => _folder = folder;

    /// <summary>
    /// Dots become dashes, so "a.b" maps to "a-b.dat", the same file as the name "a-b".
    /// </summary>
    private string File(string name) => Path.Combine(_folder, name.Replace('.', '-') + ".dat");

    public string? Read(string name)
    {
        var file = File(name);
        return !System.IO.File.Exists(file) ? null : Secrets.Unprotect(System.IO.File.ReadAllText(file));
    }

    public void Write(string name, string? value)
    {
        var file = File(name);
        // An empty or null value deletes the file, so a later Read returns null.
        if (string.IsNullOrEmpty(value)) { if (System.IO.File.Exists(file)) System.IO.File.Delete(file); return; }
        Directory.CreateDirectory(_folder);
        System.IO.File.WriteAllText(file, Secrets.ProtectForUser(value));
    }
}
