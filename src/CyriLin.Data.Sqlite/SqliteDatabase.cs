using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace CyriLin.Data.Sqlite;

public static class SqliteDatabase
{
    public static string MigrationsAssembly => typeof(SqliteDatabase).Assembly.GetName().Name!;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CyriLin",
        "dravonix-biometrico.db");

    public static string DefaultConnectionString => $"Data Source={DefaultPath}";

    /// <summary>
    /// Configura el DbContext contra SQLite. Si no se indica cadena de conexión, el archivo
    /// de datos queda dentro del directorio local de la aplicación; el directorio se crea si falta.
    /// </summary>
    public static DbContextOptionsBuilder<CyriLinDbContext> Configure(
        DbContextOptionsBuilder<CyriLinDbContext> builder, string? connectionString)
    {
        // Null, empty or whitespace input falls back to the default file.
        var cs = string.IsNullOrWhiteSpace(connectionString) ? DefaultConnectionString : connectionString;
        var sb = new SqliteConnectionStringBuilder(cs);
        // A relative Data Source such as "design.db" resolves against the current working
        // directory, so that directory is the one created.
        var dir = Path.GetDirectoryName(Path.GetFullPath(sb.DataSource));
        if (!string.IsNullOrEmpty(dir))
        {
            // SQLite creates a missing file but not missing folders. This call does nothing when
            // the folder already exists.
            Directory.CreateDirectory(dir);
        }

        // Migrations are looked up in this assembly, not in the context's assembly.
        return builder.UseSqlite(cs, o => o.MigrationsAssembly(MigrationsAssembly));
    }
}

public sealed class SqliteDesignTimeFactory : IDesignTimeDbContextFactory<CyriLinDbContext>
{
    public CyriLinDbContext CreateDbContext(string[] args)
    {
        var builder = new DbContextOptionsBuilder<CyriLinDbContext>();
        SqliteDatabase.Configure(builder, "Data Source=design.db");
        return new CyriLinDbContext(builder.Options);
    }
}
