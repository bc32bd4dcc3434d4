using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Data;
using CyriLin.Data.Diagnostics;

namespace CyriLin.Tests.Data;

/// <summary>Test databases and the records the tests seed into them.</summary>
internal static class TestDb
{
    /// <summary>A new SQLite file, migrated as the programs do at start.</summary>
    public static async Task<IDbContextFactory<CyriLinDbContext>> NewAsync()
    {
        var path = Path.Combine(Path.GetTempPath(), $"cyrilin-{Guid.NewGuid():N}.db");
        IDbContextFactory<CyriLinDbContext> factory = new SimpleDbContextFactory(false, $"Data Source={path};Pooling=False");
        await using var db = await factory.CreateDbContextAsync();
        await db.Database.MigrateAsync();
        return factory;
    }

    /// <summary>The program's context on a new in-memory SQLite database.</summary>
    public static CyriLinDbContext NewInMemory()
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var db = new CyriLinDbContext(new DbContextOptionsBuilder<CyriLinDbContext>().UseSqlite(connection, contextOwnsConnection: true).Options);
        db.Database.EnsureCreated();
        return db;
    }

    /// <summary>An active TCP clock named "Entrada" on this computer.</summary>
    public static Device Entrada(int port = 4370, int commKey = 0) =>
        new() { Name = "Entrada", DriverId = "zkteco-tcp", Host = "127.0.0.1", Port = port, CommKey = commKey, IsActive = true };
}
