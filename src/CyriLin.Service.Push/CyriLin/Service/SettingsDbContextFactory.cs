/*
 * Builds Entity Framework options once from the scheduler settings and hands out a fresh context
 * on every call, so all contexts from one factory share the same provider and connection choice.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Data;
using CyriLin.Data.Automation;
using CyriLin.Data.Sqlite;

namespace CyriLin.Service;

/// <summary>
/// Fábrica de <see cref="CyriLinDbContext"/> según la configuración
/// del planificador (SQLite o SQL Server).
/// </summary>
public sealed partial class SettingsDbContextFactory : IDbContextFactory<CyriLinDbContext>
{
    private readonly DbContextOptions<CyriLinDbContext> _options;

    public SettingsDbContextFactory(SchedulerSettings settings) => _options = Build(settings);

    public static DbContextOptions<CyriLinDbContext> Build(SchedulerSettings s)
    {
        var options = new DbContextOptionsBuilder<CyriLinDbContext>();
        // Only the word SqlServer, in any letter case, selects SQL Server with up to three retries
        // on transient failures; any other provider value falls through to SQLite.
        if (s.DatabaseProvider.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
            options.UseSqlServer(s.EffectiveConnectionString(), o => o.EnableRetryOnFailure(3));
        else
            SqliteDatabase.Configure(options, s.ConnectionString);
        return options.Options;
    }

    public CyriLinDbContext CreateDbContext() => new(_options);
}
