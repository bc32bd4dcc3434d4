using System.Text.Json;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Configuración del despliegue persistida en %LocalAppData%/CyriLin/despliegue.json.
/// </summary>
public sealed record DeploySettings
{
    /// <summary>URL de publicación.</summary>
    public string PublishUrl { get; init; } = "";

    /// <summary>Sitio IIS donde se publica.</summary>
    public string SiteName { get; init; } = "";

    /// <summary>Usuario del despliegue (nunca la contraseña).</summary>
    public string User { get; init; } = "";

    /// <summary>URL pública de la API.</summary>
    public string PublicApiUrl { get; init; } = "";

    /// <summary>Clave JWT protegida, codificada en Base64.</summary>
    public string ProtectedJwtKey { get; init; }

    /// <summary>
    /// Per-user path under local application data.
    /// </summary>
    public static string DefaultFile => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "CyriLin", "despliegue.json");

    /// <summary>
    /// A missing file, unreadable or invalid JSON, or a JSON null all yield default settings. No
    /// exception reaches the caller.
    /// </summary>
    public static DeploySettings Load(string? file = null)
    {
        try
        {
            var path = file ?? DefaultFile;
            return System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<DeploySettings>(System.IO.File.ReadAllText(path)) ?? new DeploySettings()
                : new DeploySettings();
        }
        catch { return new DeploySettings(); }
    }

    /// <summary>
    /// Unlike Load, I/O and serialization errors here reach the caller.
    /// </summary>
    public void Save(string? file = null)
    {
        var path = file ?? DefaultFile;
        // The parent folder is created first. WriteAllText then replaces any existing file in
        // full.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>Una línea del registro del despliegue.</summary>
public sealed record DeployLogLine(string Text, bool IsError = false, bool IsOk = false)
{
    /// <summary>Marca de la línea en el registro (• neutra, ✓ correcta, ✗ error).</summary>
    public string Mark => IsError ? "✗" : IsOk ? "✓" : "•";
}
