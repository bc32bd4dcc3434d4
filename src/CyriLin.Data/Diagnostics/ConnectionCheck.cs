using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace CyriLin.Data.Diagnostics;

/// <summary>
/// Verificación paso a paso de una cadena de conexión SQL Server, con un
/// diagnóstico comprensible para la persona que sólo tiene los datos que le
/// dio su proveedor de hosting (usuario, contraseña, servidor y puerto).
/// </summary>
public sealed record SqlTestResult(
    bool Ok, int? ErrorNumber, string Message, string? ProbableCause, string? ServerVersion = null);

/// <summary>Utilidades sobre cadenas de conexión (máscara de secretos, validación).</summary>
public static class ConnectionStrings
{
    /// <summary>
    /// Compared case-insensitively, so "Password", "PWD" and other casings of either alias are all
    /// masked.
    /// </summary>
    private static readonly string[] SecretKeys = { "password", "pwd" };

    /// <summary>Oculta la contraseña de la cadena, para mostrarla o registrarla sin riesgo.</summary>
    public static string Mask(string? cs)
    {
        // Empty or whitespace input gives an empty string, not a mask.
        if (string.IsNullOrWhiteSpace(cs)) return "";
        try
        {
            var b = new DbConnectionStringBuilder { ConnectionString = cs };
            // The keys are copied to a list first because writing through the indexer while
            // enumerating Keys would change the collection being walked.
            foreach (var key in b.Keys.Cast<string>().ToList())
                if (SecretKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
                    b[key] = "****";
            return b.ConnectionString;
        }
        catch
        {
            // A string that cannot be parsed is hidden entirely, because where its password sits
            // is unknown.
            return "****";
        }
    }

    /// <summary>True si la contraseña sigue siendo la de ejemplo sin cambiar.</summary>
    public static bool HasPlaceholderPassword(string? cs) =>
        cs?.Contains("ESCRIBA_AQUI", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Cadena de conexión SQL Server a partir de los 5 datos que pide el hosting
    /// (site4now y similares): servidor, base, usuario, contraseña y confiar en el
    /// certificado. El puerto se anexa al servidor con <c>,puerto</c>.
    /// </summary>
    public static string BuildSqlServer(
        string server, string database, string user, string password,
        bool trustServerCertificate = false, int timeoutSeconds = 15) =>
        new SqlConnectionStringBuilder
        {
            DataSource = server.Trim(),
            InitialCatalog = database.Trim(),
            UserID = user.Trim(),
            Password = password,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = trustServerCertificate,
            ConnectTimeout = timeoutSeconds,
            MultipleActiveResultSets = false
        }.ConnectionString;
}

public static class SqlServerDiagnostics
{
    /// <summary>
    /// Prueba la cadena en tres pasos —¿el host entiende los datos?, ¿el puerto
    /// responde?, ¿el servidor acepta usuario y contraseña?— y devuelve el error
    /// de SQL y su causa en un idioma para dummies. Nunca lanza: marca el
    /// resultado como fallido.
    /// </summary>
    public static async Task<SqlTestResult> TestAsync(string? connectionString, CancellationToken ct = default)
    {
        // Checked before parsing or any network work, so the unchanged placeholder gets its own
        // message instead of a login failure.
        if (ConnectionStrings.HasPlaceholderPassword(connectionString))
            return new SqlTestResult(false, null,
                Core.Localization.L.T("La cadena tiene la contraseña de ejemplo (ESCRIBA_AQUI…)."),
                Core.Localization.L.T("No hay contraseña configurada: escríbala en Ajustes > Base de datos (se guarda cifrada)."));

        SqlConnectionStringBuilder csb;
        try
        {
            // The constructor throws on bad syntax or unknown keywords, which is reported as an
            // invalid string rather than a network problem.
            csb = new SqlConnectionStringBuilder(connectionString);
        }
        catch (Exception ex)
        {
            return new SqlTestResult(false, null, ex.Message,
                Core.Localization.L.T("La cadena de conexión no es válida."));
        }

        // 1) ¿El host acepta conexiones en ese puerto?
        var (host, port) = HostPort(csb.DataSource);
        // The 5-second TCP probe separates network or firewall problems from login errors, and
        // fails sooner than the connection timeout (15 s by default in BuildSqlServer).
        // Port 0 means the port is not known here (named instance or LocalDB), so no probe is made.
        if (port > 0 && !await PortOpenAsync(host, port, TimeSpan.FromSeconds(5), ct))
            return new SqlTestResult(false, null,
                Core.Localization.L.F("No se pudo abrir {0}:{1}.", host, port),
                Core.Localization.L.F("Red o firewall: el puerto {0} no responde desde esta PC (internet, firewall de la empresa o del antivirus).", port));

        // 2) ¿El usuario, contraseña y base son correctos?
        try
        {
            await using var conn = new SqlConnection(csb.ConnectionString);
            await conn.OpenAsync(ct);
            // DB_NAME() returns the database the session actually opened, which is the one
            // reported back.
            await using var cmd = new SqlCommand("SELECT DB_NAME()", conn);
            var db = await cmd.ExecuteScalarAsync(ct);
            return new SqlTestResult(true, null,
                Core.Localization.L.F("Conexión correcta a la base {0}.", db!), null, conn.ServerVersion);
        }
        catch (SqlException ex)
        {
            // The server's text goes through Clean so any echoed password is masked.
            return new SqlTestResult(false, ex.Number, Clean(ex.Message, csb), Cause(ex));
        }
        catch (Exception ex)
        {
            // GetBaseException gives the innermost error, so the message names the root cause
            // rather than a wrapper.
            return new SqlTestResult(false, null, Clean(ex.GetBaseException().Message, csb),
                Core.Localization.L.T("Error inesperado al conectar."));
        }
    }

    /// <summary>
    /// The overload taking a number and a message lets callers without a SqlException reuse the
    /// same mapping.
    /// </summary>
    public static string Cause(SqlException ex) => Cause(ex.Number, ex.Message);

    /// <summary>
    /// The certificate/SSL text check comes after every numbered case, so a known number wins even
    /// if its message mentions SSL.
    /// </summary>
    public static string Cause(int number, string message) => number switch
    {
        -2 or 258 => Core.Localization.L.T("Tiempo de espera agotado: red lenta o el servidor no respondió."),
        18456 => Core.Localization.L.T("Usuario o contraseña incorrectos (o el usuario está deshabilitado en el panel de site4now). Revise la contraseña de la base."),
        53
        or 10060 or 10061
        or 11001 => Core.Localization.L.T("No se encontró el servidor o el puerto 1433 está bloqueado."),
        18452 => Core.Localization.L.T("El servidor no acepta este tipo de inicio de sesión: use usuario y contraseña de SQL (no de Windows)."),
        4060  => Core.Localization.L.T("La base de datos no existe o el usuario no tiene permiso para abrirla. Revise el nombre de la base."),
        40613 or 40615 => Core.Localization.L.T("El servidor no permite la IP de esta PC: agréguela en el panel del proveedor (acceso remoto / IP permitidas)."),
        _ when message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
            || message.Contains("SSL", StringComparison.OrdinalIgnoreCase)
            => Core.Localization.L.T("Problema de cifrado: active \"Confiar en el certificado del servidor\" (TrustServerCertificate)."),
        _ => Core.Localization.L.T("Revise servidor, base, usuario y contraseña.")
    };

    // Nunca se devuelve al usuario un mensaje con la contraseña incrustada.
    private static string Clean(string message, SqlConnectionStringBuilder b) =>
        string.IsNullOrEmpty(b.Password) ? message : message.Replace(b.Password, "****");

    /// <summary>"servidor,puerto" → (host, puerto); con instancia o tcp:.</summary>
    private static (string Host, int Port) HostPort(string dataSource)
    {
        // Example: "tcp:srv,1444" gives ("srv", 1444); "SRV\SQLEXPRESS" gives ("SRV", 0).
        var s = dataSource.Replace("tcp:", "", StringComparison.OrdinalIgnoreCase).Trim();
        var parts = s.Split(',');
        // A missing or non-numeric port falls back to 1433, the SQL Server default.
        int port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 1433;
        var host = parts[0].Split('\\')[0];     // quita instancia nombrada
        if (host == "." || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)) host = "localhost";
        if (parts.Length == 1 && (parts[0].Contains('\\') || host.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase))) port = 0;
        return (host, port);
    }

    /// <summary>
    /// Any failure, including DNS errors, refusal, timeout or the caller's cancellation, returns
    /// false. The method never throws.
    /// </summary>
    private static async Task<bool> PortOpenAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token ends the attempt at whichever comes first: the caller's
            // cancellation or the timeout.
            cts.CancelAfter(timeout);
            await tcp.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch { return false; }
    }
}
