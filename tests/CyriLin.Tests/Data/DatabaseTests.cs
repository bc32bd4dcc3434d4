/*
 * Checks the database layer on a fresh migrated SQLite file from TestDb, and the account rules in
 * AppAccounts. Each test gets its own database and context, so no state is shared between tests.
 * The first test compares the schema with the EF model. The other two drive AppAccounts through
 * its create, login, update and password paths, asserting its Spanish refusal messages word for
 * word.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Data.Security;

namespace CyriLin.Tests.Data;

public class DatabaseTests
{
    [Fact]
    public async Task Migrating_a_new_file_creates_every_table_with_the_seeded_rows()
    {
        await using var db = await (await TestDb.NewAsync()).CreateDbContextAsync();
        // GetDbConnection hands back the context's own connection without opening it, so it is
        // opened here before the raw command runs.
        var conn = (SqliteConnection)db.Database.GetDbConnection();
        await conn.OpenAsync();
        var tables = new HashSet<string>();
        // Reads the real table names from sqlite_master, so the check is independent of what EF
        // believes it created.
        await using (var cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", conn))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) tables.Add(r.GetString(0));

        // Pinning the entity-type count makes a new entity fail here until its table and migration
        // are accounted for.
        var model = db.Model.GetEntityTypes().Select(e => e.GetTableName()!).ToList();
        Assert.Equal(28, model.Count);
        // Subset means every model table must exist in the file; extra tables, such as the
        // migrations history, are allowed.
        Assert.Subset(tables, model.ToHashSet());
        // No pending migrations proves the file is at the latest migration, not merely created
        // from the model.
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        // Seed data must arrive with the migration itself: a named holiday and at least one active
        // authorization reason.
        Assert.Contains(await db.Holidays.ToListAsync(), h => h.Date == new DateOnly(2026, 4, 3) && h.Name == "Viernes Santo");
        Assert.True(await db.AuthorizationReasons.AnyAsync(r => r.IsActive));
    }

    [Fact]
    public async Task The_first_administrator_is_created_and_signs_in()
    {
        await using var db = await (await TestDb.NewAsync()).CreateDbContextAsync();
        Assert.False(await AppAccounts.AnyAsync(db));
        // A password without digits is refused before any row is written, so the following create
        // is still the first account.
        Assert.Equal("La contraseña debe tener letras y números.",
            await AppAccounts.CreateAsync(db, "admin", "Administrador", "solamente", AppRole.Admin));
        // Null means success. The padded, mixed-case name is stored as "admin", which is why the
        // upper-case attempt below counts as a duplicate.
        Assert.Null(await AppAccounts.CreateAsync(db, " Admin ", "Administrador", "Clave2026", AppRole.Admin));
        Assert.Equal("Ya existe el usuario \"admin\".",
            await AppAccounts.CreateAsync(db, "ADMIN", "Otro", "Clave2026", AppRole.Viewer));

        // A wrong password returns no user and a generic message that does not reveal whether the
        // user name exists.
        var wrong = await AppAccounts.LoginAsync(db, "admin", "Clave2027");
        Assert.Null(wrong.User);
        Assert.Equal("Usuario o contraseña incorrectos.", wrong.Error);

        // The login name is matched ignoring case, and a successful login stamps LastLoginUtc.
        var ok = await AppAccounts.LoginAsync(db, "Admin", "Clave2026");
        Assert.Equal(AppRole.Admin, ok.User!.Role);
        Assert.NotNull(ok.User.LastLoginUtc);
        Assert.DoesNotContain("Clave2026", ok.User.PasswordHash);
        // The refusal and the sign-in are both on the audit log.
        Assert.Equal([false, true], await db.Operations.Where(o => o.Action == "Login")
            .OrderBy(o => o.Id).Select(o => o.Success).ToListAsync());
    }

    [Fact]
    public async Task The_last_active_administrator_stays_and_a_changed_password_replaces_the_old()
    {
        await using var db = await (await TestDb.NewAsync()).CreateDbContextAsync();
        await AppAccounts.CreateAsync(db, "admin", "Administrador", "Clave2026", AppRole.Admin);
        var id = (await db.AppUsers.SingleAsync()).Id;
        // Demoting the only active administrator is refused, so the account keeps its Admin role
        // for the rest of the test.
        Assert.Equal("Debe quedar al menos un administrador activo.",
            await AppAccounts.UpdateAsync(db, id, "Administrador", AppRole.Viewer, true));

        Assert.Equal("La contraseña actual no es correcta.",
            await AppAccounts.ChangeOwnPasswordAsync(db, "admin", "Clave2020", "Nueva2027"));
        // After a successful change, only the new password signs in; the two logins below check
        // both sides.
        Assert.Null(await AppAccounts.ChangeOwnPasswordAsync(db, "admin", "Clave2026", "Nueva2027"));
        Assert.Null((await AppAccounts.LoginAsync(db, "admin", "Clave2026")).User);
        Assert.NotNull((await AppAccounts.LoginAsync(db, "admin", "Nueva2027")).User);
    }
}
