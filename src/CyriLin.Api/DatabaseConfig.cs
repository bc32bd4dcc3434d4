using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using CyriLin.Data;
using CyriLin.Data.Diagnostics;
using CyriLin.Data.Sqlite;

namespace CyriLin.Api;

/// <summary>
/// La selección SQLite ⇄ SQL Server del API.
///
/// <c>Database:Provider</c> = <c>SqlServer</c> elige SQL Server; cualquier
/// otro valor mantiene SQLite. Con SQLite el valor de
/// <c>ConnectionStrings:Dravonix</c> es el <c>DataSource</c>, y vacío significa
/// <see cref="SqliteDatabase.DefaultConnectionString"/>.
///
/// <para>
/// <b>Las migraciones se aplican al arrancar</b> por defecto en SQLite y
/// <b>no</b> en SQL Server; <c>Database:ApplyMigrations</c> fuerza el
/// comportamiento en ambos.
/// </para>
/// </summary>
public sealed record DatabaseConfig(bool IsSqlServer, string ConnectionString,
                                    bool ApplyMigrations)
{
    /// <summary>
    /// Lee el proveedor y la cadena. En SQL Server rechaza una cadena ausente
    /// o con la contraseña de ejemplo de la plantilla.
    /// </summary>
    public static DatabaseConfig From(IConfiguration config)
    {
        // The match ignores case. Any other value, or none, selects SQLite.
        var sqlServer = string.Equals(config["Database:Provider"], "SqlServer",
            StringComparison.OrdinalIgnoreCase);
        var cs = config.GetConnectionString("Dravonix") ?? "";

        if (sqlServer)
        {
            // Startup fails here rather than letting SQL Server connect with an empty string or
            // the template's sample password.
            if (string.IsNullOrWhiteSpace(cs) || ConnectionStrings.HasPlaceholderPassword(cs))
                throw new InvalidOperationException(
                    "ConnectionStrings:Dravonix no está configurada para SQL Server (falta la cadena o tiene la contraseña de ejemplo). Ver docs/despliegue-api.md.");
        }

        // Only SQLite gets a default string. SQL Server cannot reach this point with an empty one.
        if (!sqlServer && string.IsNullOrWhiteSpace(cs))
            cs = SqliteDatabase.DefaultConnectionString;

        // Con SQL Server el DBA migra antes de desplegar; con SQLite se migra
        // al arrancar.
        var apply = config.GetValue<bool?>("Database:ApplyMigrations") ?? !sqlServer;
        return new DatabaseConfig(sqlServer, cs, apply);
    }

    /// <summary>
    /// Registra el proveedor en el <c>DbContext</c>. Con SQLite y el contexto
    /// del producto la configuración la hace <see cref="SqliteDatabase"/>.
    /// </summary>
    public void Configure(DbContextOptionsBuilder b)
    {
        if (IsSqlServer)
        {
            // Transient SQL Server failures are retried up to 3 times.
            b.UseSqlServer(ConnectionString, o => o.EnableRetryOnFailure(3));
            return;
        }

        // Only the product's context gets the full SQLite setup. Any other context still takes its
        // migrations from the SQLite migrations assembly.
        if (b is DbContextOptionsBuilder<CyriLinDbContext> concrete)
            SqliteDatabase.Configure(concrete, ConnectionString);
        else
            // DbContext genérico sin instalador (p. ej. en pruebas ad hoc).
            b.UseSqlite(ConnectionString, o =>
                o.MigrationsAssembly(SqliteDatabase.MigrationsAssembly));
    }

    /// <summary>Nombre del motor y destino, para el log de arranque.</summary>
    public string Describe()
        => IsSqlServer ? $"SQL Server ({ConnectionStrings.Mask(ConnectionString)})" : "SQLite";
}
