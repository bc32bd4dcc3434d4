using System.Text.Json;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Diagnostics;

/// <summary>
/// Origen de las actualizaciones de la app (<c>%LocalAppData%\CyriLin\
/// update.json</c>). Al revés de las licencias no es secreto: una dirección donde están
/// los manifiestos y un canal. Sin configuración la app funciona igual; sólo no busca
/// versiones nuevas.
/// </summary>
public sealed record UpdateSettings
{
    /// <summary>Manifiestos y la carpeta <c>instaladores</c>: una dirección https o una
    /// carpeta de red / local. Vacío = sin buscar nunca.</summary>
    public string Url { get; init; } = "";

    /// <summary>Canal a seguir; por omisión <c>estable</c>. Normalmente lo fija el
    /// paquete en <c>update.default.json</c>; aquí puede corregirse a mano.</summary>
    public string Channel { get; init; } = DefaultChannel;

    /// <summary>Avisar de la versión nueva al abrir. En falso sólo se comprueba a mano.</summary>
    public bool CheckOnStartup { get; init; } = true;

    /// <summary>
    /// Also used when a loaded file leaves Channel blank or whitespace.
    /// </summary>
    public const string DefaultChannel = "estable";

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyriLin", "update.json");

    /// <summary>
    /// The user file is tried first, then the packaged defaults next to the executable. If neither
    /// yields settings, the result has an empty Url, so nothing is checked.
    /// </summary>
    public static UpdateSettings Load(string? path = null, string? defaultsPath = null)
    {
        // El archivo del usuario gana; los defaults del paquete se usan si aquél no existe o no vale.
        foreach (var candidate in new[] { path ?? FilePath,
                                          defaultsPath ?? Path.Combine(AppContext.BaseDirectory, "update.default.json") })
        {
            try
            {
                if (!File.Exists(candidate)) continue;
                // The JSON literal null deserializes to null and also falls through to the next
                // source.
                var s = JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(candidate));
                if (s != null)
                    return s with { Channel = string.IsNullOrWhiteSpace(s.Channel) ? DefaultChannel : s.Channel.Trim() };
            }
            catch { /* sigue con el siguiente origen */ }
        }
        return new UpdateSettings();
    }

    public void Save(string? path = null)
    {
        var p = path ?? FilePath;
        // The folder is created on first save. GetDirectoryName is non-null for a rooted path such
        // as FilePath.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
        File.WriteAllText(p, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Error legible sobre el origen, o null si vale. La comprobación real se hace
    /// buscando de verdad la primera vez que se usa.</summary>
    public static string? Validate(string url, string channel)
    {
        // The channel is not checked when there is no origin.
        if (string.IsNullOrWhiteSpace(url)) return null;           // sin origen = sin actualizaciones
        url = url.Trim();
        var isWeb = Uri.TryCreate(url, UriKind.Absolute, out var u)
                    && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
        // Only rooted or UNC paths are accepted. "C:\rep" passes; "rep" is rejected because it
        // would depend on the working directory.
        var isFolder = !isWeb && (Path.IsPathFullyQualified(url) || url.StartsWith(@"\\", StringComparison.Ordinal));
        if (!isWeb && !isFolder)
            return L.T("El origen debe ser una dirección https o una carpeta (por ejemplo \\\\servidor\\dravonix\\instalador).");
        // Example: "beta-2" is accepted; "beta 2" is rejected.
        if (string.IsNullOrWhiteSpace(channel) || !channel.Trim().All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
            return L.T("El canal solo admite letras, números, guion y guion bajo.");
        return null;
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
