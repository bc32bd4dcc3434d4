/*
 * Drives the Hoy, Marcas and Relojes pages of the shell against a ZkClockServer on a local port.
 * Every test instance starts its own server with three users and three punches dated today.
 * ShellAsync migrates a fresh database and builds a licensed shell. SaveClockAsync stores a device
 * pointing at the server through the Relojes editor, and it must run before any page that
 * downloads from that clock. Tests then check the page's status message, its rows, its exports and
 * the database rows the commands leave behind.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Desktop.ViewModels;
using CyriLin.Drivers.ZKTeco;
using ZkClock;

namespace CyriLin.Tests.Desktop;

/// <summary>Pages Hoy, Marcas and Relojes: their jobs through the view models the main window builds, against the
/// stand-in clock, behind the licence gate opened by the test's own developer bypass.</summary>
[Collection("Desktop")]
public sealed class ClocksPagesTests : DesktopTest
{
    /// <summary>
    /// Computed once per run from the local date, so the punches below fall inside the "hoy" quick
    /// range.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Field initialiser: xUnit builds a new instance per test, so every test gets its own server,
    /// and Dispose below stops it.
    /// </summary>
    private readonly ZkClockServer _clock = ZkClockServer.Start($"""
        user|1|1001|Ana Peña
        user|2|1002|Luis
        user|3|1003|Marta
        punch|1001|{Today} 08:01:02|0|1
        punch|1002|{Today} 08:05:00|0|15
        punch|1001|{Today} 12:02:00|1|1
        """);

    public override void Dispose()
    {
        // The server is stopped before the base disposal, so nothing is still using it when the
        // test's database directory is removed.
        _clock.Dispose();
        base.Dispose();
    }

    /// <summary>The main window's view model over a new database, as App builds it, with the licence bypassed here only.</summary>
    private async Task<MainWindowViewModel> ShellAsync()
    {
        await MigrateAsync();
        var shell = NewShell();
        // A zero delay closes the sync progress at once, so tests do not wait on it.
        shell.Status.Sync.AutoCloseDelay = TimeSpan.Zero;
        return shell;
    }

    /// <summary>Relojes: a clock record pointed at the stand-in, saved from the page's editor.</summary>
    private async Task SaveClockAsync(MainWindowViewModel shell)
    {
        var editor = shell.Devices.Editor;
        (editor.Name, editor.Host, editor.Port) = ("Entrada", "127.0.0.1", _clock.Port);
        await shell.Devices.SaveCommand.ExecuteAsync(null);
    }

    [Fact]
    public Task Download_then_search_finds_the_punches_exports_them_and_the_clock_is_kept_deactivated() => Session.Dispatch(async () =>
    {
        var shell = await ShellAsync();
        await SaveClockAsync(shell);

        await shell.Attendance.DownloadCommand.ExecuteAsync(null);
        // The expected message is built with the same format strings as the page: the device name,
        // then 3 new punches out of 3 read.
        Assert.Equal(L.F("Descarga completa. {0}", L.F("{0}: {1} nuevas de {2}", "Entrada", 3, 3)), shell.Status.Message);
        await shell.Attendance.QuickRangeCommand.ExecuteAsync("hoy");
        // Rows are in time order: Ana's morning punch, Luis's, then Ana's midday punch.
        Assert.Equal(["Ana Peña", "Luis", "Ana Peña"], shell.Attendance.Rows.Select(r => r.Name));
        var csv = new MemoryStream();
        await shell.Attendance.ExportCsvAsync(csv);
        Assert.Equal($"{Today};08:05:00;1002;Luis;Entrada;Rostro;Entrada", Encoding.UTF8.GetString(csv.ToArray()).Split(Environment.NewLine)[2]);

        // A clock with punches is deactivated, not deleted.
        await shell.Devices.DeleteCommand.ExecuteAsync(null);
        await using var ctx = await _db.CreateDbContextAsync();
        Assert.False((await ctx.Devices.SingleAsync()).IsActive);
        Assert.Equal(3, await ctx.AttendanceLogs.CountAsync());
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task Set_time_puts_the_clock_on_this_computers_time() => Session.Dispatch(async () =>
    {
        // Sets the clock to a time far in the past through the driver directly, so the page
        // command has a visible change to make.
        await using (var dev = new ZkTecoDriver().Create())
        {
            await dev.ConnectAsync(new("127.0.0.1", _clock.Port));
            await dev.SetTimeAsync(new DateTime(2020, 1, 1, 8, 0, 0));
        }
        var shell = await ShellAsync();
        (shell.Devices.Editor.Host, shell.Devices.Editor.Port) = ("127.0.0.1", _clock.Port);

        await shell.Devices.SetTimeCommand.ExecuteAsync(null);

        // Five seconds either side leaves room for the time the command takes to run.
        Assert.InRange(_clock.Now, DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task A_clock_without_a_name_is_not_saved() => Session.Dispatch(async () =>
    {
        var shell = await ShellAsync();
        shell.Devices.Editor.Host = "127.0.0.1";

        await shell.Devices.SaveCommand.ExecuteAsync(null);

        Assert.True(shell.Status.IsError);
        Assert.Equal(L.T("Escriba al menos el nombre y la IP del reloj."), shell.Status.Message);
        await using var ctx = await _db.CreateDbContextAsync();
        Assert.Empty(ctx.Devices);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task Approving_a_push_clock_queues_its_INFO_command() => Session.Dispatch(async () =>
    {
        var shell = await ShellAsync();
        await using (var ctx = await _db.CreateDbContextAsync())
        {
            // A push device that has reported in and waits for approval; it is inserted directly
            // because no editor creates push devices.
            ctx.Devices.Add(new Device { Name = "SN-PUSH1", SerialNumber = "SN-PUSH1", DriverId = "zkteco-push", Host = "127.0.0.1",
                Protocol = DeviceProtocol.Push, PushStatus = PushApproval.Pending, LastSeenUtc = DateTime.UtcNow });
            await ctx.SaveChangesAsync();
        }
        await shell.PushDevices.LoadAsync();
        shell.PushDevices.Selected = Assert.Single(shell.PushDevices.Rows);

        // Approving marks the device active and queues an INFO command for it to fetch, with
        // status Pending until the device does so.
        await shell.PushDevices.ApproveCommand.ExecuteAsync(null);

        await using var check = await _db.CreateDbContextAsync();
        var device = await check.Devices.SingleAsync();
        Assert.Equal((PushApproval.Approved, true), (device.PushStatus, device.IsActive));
        var command = Assert.Single(check.PushCommands);
        Assert.Equal(("INFO", device.Id, PushCommandStatus.Pending), (command.Command, command.DeviceId, command.Status));
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task Today_counts_present_and_absent_employees_of_a_day_with_punches() => Session.Dispatch(async () =>
    {
        var shell = await ShellAsync();
        await SaveClockAsync(shell);
        // SyncNow downloads the three users and three punches, which makes three employees with no
        // schedule assignment.
        await shell.Devices.SyncNowCommand.ExecuteAsync(null);

        await shell.Today.RefreshAsync();

        // Employees downloaded from the clock have no shift: the charts and the clock check still run.
        Assert.False(shell.Status.IsError, shell.Status.Message);
        // Three active employees, two of them punched today and three punches in all; Marta, who
        // never punched, is the one absent.
        Assert.Equal((3, 2, 3), (shell.Today.ActiveEmployees, shell.Today.Present, shell.Today.PunchesToday));
        Assert.Equal("Marta", Assert.Single(shell.Today.Absent).Name);
        // Online clocks out of active clocks: the single saved device answers.
        Assert.Equal("1 / 1", shell.Today.DevicesOnlineText);
        return true;
    }, CancellationToken.None);
}
