using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using CyriLin.Data;
using CyriLin.Data.Sqlite;

namespace CyriLin.Desktop.Services;

/// <summary>
/// Fábrica de <see cref="CyriLinDbContext"/> para una base: SQLite local (cadena vacía = el archivo
/// por defecto) o SQL Server.
/// </summary>
public sealed class SimpleDbContextFactory : IDbContextFactory<CyriLinDbContext>
{
    private readonly DbContextOptions<CyriLinDbContext> _options;

    public SimpleDbContextFactory(bool useSqlServer, string connectionString)
    {
        var options = new DbContextOptionsBuilder<CyriLinDbContext>();
        if (useSqlServer)
        {
            options.UseSqlServer(connectionString, o => o.EnableRetryOnFailure(3));
            Location = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString).DataSource;
        }
        else
        {
            SqliteDatabase.Configure(options, connectionString);
            var cs = string.IsNullOrWhiteSpace(connectionString) ? SqliteDatabase.DefaultConnectionString : connectionString;
            Location = new SqliteConnectionStringBuilder(cs).DataSource;
        }
        _options = options.Options;
    }

    /// <summary>Dónde está la base: el archivo SQLite o el servidor SQL.</summary>
    public string Location { get; }

    public CyriLinDbContext CreateDbContext() => new(_options);
}
