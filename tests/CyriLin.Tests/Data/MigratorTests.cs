/*
 * Checks that DataMigrator.MigrateAsync copies a populated database into another freshly migrated
 * one table by table, and that foreign keys between the copied rows still resolve. It reports one
 * result per table with an Ok flag and a Target row count. It also refuses to run when the target
 * already holds data.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Data.Diagnostics;

namespace CyriLin.Tests.Data;

public class MigratorTests
{
    [Fact]
    public async Task Copies_every_table_with_its_keys_into_another_database()
    {
        var source = await TestDb.NewAsync();
        await using (var db = await source.CreateDbContextAsync())
        {
            db.AddRange(new Holiday { Date = new(2030, 1, 1), Name = "Año Nuevo" }, new Employee { UserId = "7", Name = "Eva" });
            var shift = new ShiftTemplate { Name = "Diurno", Start = new(8, 0), End = new(17, 0), Days = WorkDays.All };
            db.Add(shift);
            // This first save assigns shift.Id, which the rotation slot below needs as its
            // ShiftTemplateId.
            await db.SaveChangesAsync();
            // Slot 1 has no shift, so the copy must also carry a null foreign key.
            db.ShiftRotations.Add(new ShiftRotation { Name = "Turnos", Slots = [new() { Index = 0, ShiftTemplateId = shift.Id }, new() { Index = 1 }] });
            // The assignment points at employee "7" added above, so the copy only succeeds if the
            // employee rows arrive with their keys unchanged.
            db.Sites.Add(new Site { Name = "Planta", RadiusMeters = 100, Assignments = [new() { EmployeeId = "7" }] });
            await db.SaveChangesAsync();
        }
        var target = await TestDb.NewAsync();

        // Both databases come from TestDb.NewAsync, so the target already holds its own migrated
        // seed rows when the copy starts.
        var copies = await DataMigrator.MigrateAsync(source, target);

        // The table name is the failure message, so a failing assertion names the table that did
        // not copy.
        Assert.All(copies, c => Assert.True(c.Ok, c.Table));
        Assert.Equal(23, copies.Single(c => c.Table == "Holidays").Target);
        await using var t = await target.CreateDbContextAsync();
        var rotation = await t.ShiftRotations.Include(r => r.Slots).SingleAsync();
        // Order() is needed because the slots come back in no guaranteed order.
        Assert.Equal([0, 1], rotation.Slots.Select(s => s.Index).Order());
        Assert.Equal("7", (await t.Sites.Include(s => s.Assignments).SingleAsync()).Assignments.Single().EmployeeId);
        // A second run finds data in the target and refuses to mix.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DataMigrator.MigrateAsync(source, target));
    }
}
