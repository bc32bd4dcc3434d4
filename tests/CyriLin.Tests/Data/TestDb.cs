using Microsoft.EntityFrameworkCore;
using CyriLin.Data;
using CyriLin.Data.Diagnostics;

namespace CyriLin.Tests.Data;

/// <summary>A new SQLite file, migrated as the programs do at start.</summary>
internal static class TestDb
{
    public static async Task<IDbContextFactory<CyriLinDbContext>> NewAsync()
    {
        var path = Path.Combine(Path.GetTempPath(), $"cyrilin-{Guid.NewGuid():N}.db");
        IDbContextFactory<CyriLinDbContext> factory = new SimpleDbContextFactory(false, $"Data Source={path};Pooling=False");
        await using var db = await factory.CreateDbContextAsync();
        await db.Database.MigrateAsync();
        return factory;
    }
}
