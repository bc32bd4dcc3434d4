using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using CyriLin.Data.Sqlite;

namespace CyriLin.Data.Diagnostics;

/// <summary>
/// Fábrica de <see cref="CyriLinDbContext"/> a partir del proveedor y la cadena de conexión:
/// SQL Server, o SQLite (la base local predeterminada si la cadena está vacía).
/// </summary>
public sealed class SimpleDbContextFactory : IDbContextFactory<CyriLinDbContext>
{
    private readonly DbContextOptions<CyriLinDbContext> _options;

    public SimpleDbContextFactory(bool useSqlServer, string? connectionString)
    {
        var builder = new DbContextOptionsBuilder<CyriLinDbContext>();
        if (useSqlServer)
        {
            builder.UseSqlServer(connectionString);
            Location = "";
        }
        else
        {
            SqliteDatabase.Configure(builder, connectionString);
            Location = new SqliteConnectionStringBuilder(
                string.IsNullOrWhiteSpace(connectionString) ? SqliteDatabase.DefaultConnectionString : connectionString).DataSource;
        }
        _options = builder.Options;
    }

    /// <summary>El archivo SQLite; vacío en SQL Server.</summary>
    public string Location { get; }

    public CyriLinDbContext CreateDbContext() => new(_options);
}
