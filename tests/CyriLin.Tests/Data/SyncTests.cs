/*
 * Runs AttendanceSyncService against a local ZkClockServer scripted with a serial number, a comm
 * key, two users and three punches. SetUpAsync registers one device record for that server. The
 * test syncs twice to show that users and punches are stored only once, then closes the static
 * LicenseGate.IsAllowed hook to show sync is refused. Because the hook is process-wide, the class
 * joins a collection that runs without parallelism and always restores the hook.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Data;
using CyriLin.Data.Licensing;
using CyriLin.Drivers.ZKTeco;
using ZkClock;

namespace CyriLin.Tests.Data;

/// <summary>Tests that set the global licence gate (<see cref="LicenseGate.IsAllowed"/>); they run alone.</summary>
[CollectionDefinition("LicenseGate", DisableParallelization = true)]
public sealed class LicenseGateCollection;

[Collection("LicenseGate")]
public class SyncTests
{
    /// <summary>
    /// Each line is one record for the clock server. The device record below uses comm key 77 to
    /// match the commkey line, and the serial number line is what ends up on the device row.
    /// </summary>
    private const string Clock = """
        option|SerialNumber|SN-0042
        commkey|77
        user|1|1001|Ana Peña|0|4455
        user|2|1002|Luis|14
        punch|1001|2026-12-09 08:01:02|0|1
        punch|1002|2026-12-09 08:05:00|0|15
        punch|1001|2026-12-09 17:02:00|1|1
        """;

    private static async Task<(AttendanceSyncService Sync, IDbContextFactory<CyriLinDbContext> Db, int DeviceId)> SetUpAsync(ZkClockServer clock)
    {
        var db = await TestDb.NewAsync();
        await using var ctx = await db.CreateDbContextAsync();
        // The device points at this test's server port, so parallel test classes do not share a
        // clock.
        var device = TestDb.Entrada(clock.Port, commKey: 77);
        ctx.Devices.Add(device);
        await ctx.SaveChangesAsync();
        // The registry holds only the ZkTecoDriver, so the device must name that driver for sync
        // to find it.
        return (new AttendanceSyncService(new DriverRegistry([new ZkTecoDriver()]), db), db, device.Id);
    }

    [Fact]
    public async Task Downloads_users_and_punches_once_and_not_behind_a_closed_licence()
    {
        using var clock = ZkClockServer.Start(Clock);
        var (sync, db, id) = await SetUpAsync(clock);
        // The original hook is saved here and put back in the finally block, so later tests see
        // the gate as it was.
        var gate = LicenseGate.IsAllowed;
        LicenseGate.IsAllowed = () => true;

        var first = await sync.SyncAsync(id);
        // The first run creates both employees and stores all three punches.
        Assert.Equal((2, 2, 3, 3), (first.UsersRead, first.NewEmployees, first.PunchesRead, first.NewPunches));
        var second = await sync.SyncAsync(id);
        // The second run still reads all three punches from the clock but stores none, so
        // duplicate punches are recognised, and no employee is created again.
        Assert.Equal((0, 3, 0), (second.NewEmployees, second.PunchesRead, second.NewPunches));

        await using var ctx = await db.CreateDbContextAsync();
        Assert.Equal(["Ana Peña", "Luis"], await ctx.Employees.OrderBy(e => e.UserId).Select(e => e.Name).ToListAsync());
        Assert.Equal(3, await ctx.AttendanceLogs.CountAsync(a => a.DeviceId == id));
        Assert.Equal(2, await ctx.DeviceUsers.CountAsync(u => u.DeviceId == id));
        Assert.Equal("SN-0042", (await ctx.Devices.SingleAsync()).SerialNumber);

        LicenseGate.IsAllowed = () => false;
        try
        {
            // Assert.Throws, not ThrowsAsync, shows the licence check throws while SyncAsync is
            // being called, before any task is returned; the discarded task is never awaited.
            var ex = Assert.Throws<LicenseBlockedException>(() => { _ = sync.SyncAsync(id); });
            Assert.Equal(LicenseGate.BlockedMessage, ex.Message);
        }
        finally { LicenseGate.IsAllowed = gate; }
    }
}
