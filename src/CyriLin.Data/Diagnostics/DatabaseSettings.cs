using System.Text.Json;

namespace CyriLin.Data.Diagnostics;

/// <summary>
/// Configuración del servidor de base de datos, en JSON (si el servidor va
/// caído no sirve leer la config de la base). Archivo:
/// <c>%LOCALAPPDATA%\CyriLin\database.json</c>.
/// Sin config ⇒ SQLite local; con config SqlServer ⇒ multiusuario.
/// El password se guarda protegido por DPAPI.
/// </summary>
public sealed record DatabaseSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Provider { get; init; } = "Sqlite"; // "Sqlite" | "SqlServer"
    public string Server { get; init; } = "";
    public string Database { get; init; } = "";
    public string User { get; init; } = "";
    public string ProtectedPassword { get; init; } = ""; // DPAPI, no en claro
    public bool TrustServerCertificate { get; init; } = true;

    /// <summary>
    /// Comparison ignores case, so "sqlserver" in the file also counts; any other value means not
    /// SQL Server.
    /// </summary>
    public bool IsSqlServer => Provider.Equals("SqlServer", StringComparison.OrdinalIgnoreCase);

    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CyriLin", "database.json");

    /// <summary>Carga la config desde archivo; null si no existe o no es
    /// válida. Nunca lanza.</summary>
    public static DatabaseSettings? Load(string? file = null)
    {
        file ??= DefaultFile;
        try
        {
            // A missing file, a read failure, malformed JSON or a literal null all end as null.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<DatabaseSettings>(File.ReadAllText(file), Json)
                : null;
        }
        catch { return null; }
    }

    public void Save(string? file = null)
    {
        file ??= DefaultFile;
        // This holds for full paths such as DefaultFile; a bare file name gives an empty
        // directory, and CreateDirectory throws.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Connection string de SqlServer; null si la config no está
    /// completa (servidor/password).</summary>
    public string? SqlServerConnectionString()
    {
        // A null from Unprotect or an empty Server yields null rather than a partial connection
        // string.
        var password = Secrets.Unprotect(ProtectedPassword);
        return password is not null && Server.Length > 0
            ? ConnectionStrings.BuildSqlServer(Server, Database, User, password, TrustServerCertificate)
            : null;
    }
}
