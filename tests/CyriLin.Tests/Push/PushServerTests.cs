/*
 * Starts PushServer on a loopback port over a migrated test database and plays a push-protocol
 * clock using plain HTTP calls to /iclock/cdata, /iclock/getrequest and /iclock/devicecmd. The
 * tests cover three areas: a first handshake that registers a pending device, uploads of punches,
 * users and biodata from an approved device, and the command queue a PushDriver fills for the
 * clock. Approval is written straight to the database. LicenseGate.IsAllowed is a static delegate
 * shared across tests, so the class sits in the "LicenseGate" collection and always restores the
 * delegate.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Data;
using CyriLin.Data.Automation;
using CyriLin.Data.Licensing;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Data;
using CyriLin.Service.Push;
using CyriLin.Tests.Data;

namespace CyriLin.Tests.Push;

/// <summary>A push clock talking HTTP to the running push server on 127.0.0.1.</summary>
[Collection("LicenseGate")]
public class PushServerTests : IAsyncLifetime
{
    private IDbContextFactory<CyriLinDbContext> _db = null!;
    private PushServer _server = null!;
    private readonly HttpClient _http = new();

    public async Task InitializeAsync()
    {
        _db = await TestDb.NewAsync();
        // Each test gets its own scheduler log directory under the temp path.
        _server = new PushServer(_db, new SchedulerLog(Path.Combine(Path.GetTempPath(), $"cyrilin-log-{Guid.NewGuid():N}")));
        // Port 0 lets the system choose a free port, which _server.Port then reports for the
        // client's base address.
        await _server.StartAsync(0, IPAddress.Loopback);
        _http.BaseAddress = new Uri($"http://127.0.0.1:{_server.Port}");
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// Returns the reply body whatever the HTTP status, since the tests assert on the text the
    /// clock would read.
    /// </summary>
    private async Task<string> PostAsync(string url, string body) =>
        await (await _http.PostAsync(url, new StringContent(body))).Content.ReadAsStringAsync();

    /// <summary>The clock calls in, then is approved as the push devices page does.</summary>
    private async Task<int> ApprovedClockAsync(string sn)
    {
        // The handshake creates the device as pending; approving and activating it here lets later
        // uploads through.
        await _http.GetStringAsync($"/iclock/cdata?SN={sn}&options=all&pushver=2.4.1");
        await using var ctx = await _db.CreateDbContextAsync();
        var d = await ctx.Devices.SingleAsync(x => x.SerialNumber == sn);
        d.PushStatus = PushApproval.Approved;
        d.IsActive = true;
        await ctx.SaveChangesAsync();
        return d.Id;
    }

    [Fact]
    public async Task Handshake_registers_an_unknown_clock_as_pending_and_refuses_its_punches()
    {
        var reply = await _http.GetStringAsync("/iclock/cdata?SN=PX1&options=all&pushver=2.4.1");
        // An unknown clock still gets its option block, with both stamps at 0.
        Assert.StartsWith("GET OPTION FROM: PX1\r\nATTLOGStamp=0\r\nOPERLOGStamp=0\r\n", reply);
        Assert.EndsWith("PushVersion\r\n", reply);
        // Punches from a pending device are answered with NotApproved, and none are stored.
        Assert.Equal(PushRequestHandler.NotApproved,
            await PostAsync("/iclock/cdata?SN=PX1&table=ATTLOG&Stamp=9", "1001\t2026-12-09 08:01:02\t0\t1\t0"));

        await using var ctx = await _db.CreateDbContextAsync();
        // The device is registered as a push device: pending, inactive, using the PushDriver key,
        // with the caller's address as host and the handshake's pushver kept in PushOptions.
        var d = await ctx.Devices.SingleAsync();
        Assert.Equal((DeviceProtocol.Push, PushApproval.Pending, false, PushDriver.DriverKey, "127.0.0.1"),
            (d.Protocol, d.PushStatus, d.IsActive, d.DriverId, d.Host));
        Assert.Contains("PushVersion=2.4.1", d.PushOptions);
        Assert.Empty(ctx.AttendanceLogs);
    }

    [Fact]
    public async Task Uploads_from_an_approved_clock_land_once_and_not_behind_a_closed_licence()
    {
        var id = await ApprovedClockAsync("PX2");
        // Three lines: the first two are identical, and the third has a time without seconds and
        // verify code 15.
        const string attlog = "1001\t2026-12-09 08:01:02\t0\t1\t0\n1001\t2026-12-09 08:01:02\t0\t1\t0\n1002\t2026-12-09 08:05\t1\t15\t0\n";
        var gate = LicenseGate.IsAllowed;
        LicenseGate.IsAllowed = () => true;
        try
        {
            // "OK: 3" counts the lines received even when they repeat. The duplicate line and the
            // second identical post still leave one stored row each for 1001 and 1002.
            Assert.Equal("OK: 3", await PostAsync("/iclock/cdata?SN=PX2&table=ATTLOG&Stamp=100", attlog));
            Assert.Equal("OK: 3", await PostAsync("/iclock/cdata?SN=PX2&table=ATTLOG&Stamp=100", attlog));
            // The USER line and the BIODATA line each count toward the reply.
            Assert.Equal("OK: 2", await PostAsync("/iclock/cdata?SN=PX2&table=USERINFO",
                "USER PIN=1001\tName=Ana Peña\tPri=0\tCard=[0000004455]\n" +
                "BIODATA Pin=1001\tNo=0\tIndex=0\tValid=1\tDuress=0\tType=8\tMajorVer=1\tMinorVer=0\tTmp=AAEC"));
            // With the gate closed, the post is refused and the 1003 punch never reaches the table
            // checked below.
            LicenseGate.IsAllowed = () => false;
            Assert.Equal("ERROR: licencia", await PostAsync("/iclock/cdata?SN=PX2&table=ATTLOG", "1003\t2026-12-10 08:00:00\t0\t1\t0"));
        }
        finally { LicenseGate.IsAllowed = gate; }

        await using var ctx = await _db.CreateDbContextAsync();
        Assert.Equal([("1001", 1), ("1002", 15)], (await ctx.AttendanceLogs.Where(a => a.DeviceId == id).OrderBy(a => a.UserId)
            .Select(a => new { a.UserId, a.VerifyCode }).ToListAsync()).Select(a => (a.UserId, a.VerifyCode)));
        var d = await ctx.Devices.SingleAsync();
        // AttLogStamp keeps the Stamp of the accepted posts.
        Assert.Equal("100", d.AttLogStamp);
        Assert.NotNull(d.LastSyncUtc);
        var ana = await ctx.Employees.SingleAsync();
        // The card is stored as text without its brackets, with its leading zeros kept.
        Assert.Equal(("Ana Peña", "0000004455"), (ana.Name, ana.CardNumber));
        var palm = await ctx.Set<StoredTemplate>().SingleAsync();
        // BIODATA with Type=8 is stored as a palm template with this format, and its Tmp value is
        // decoded from base64 into Data.
        Assert.Equal((BiometricType.Palm, "zkteco/biodata-8-v1", "AAEC"), (palm.Type, palm.Format, Convert.ToBase64String(palm.Data)));
    }

    [Fact]
    public async Task A_queued_command_goes_out_on_getrequest_and_is_done_on_devicecmd()
    {
        var id = await ApprovedClockAsync("PX3");
        // With nothing queued, getrequest answers "OK"; the INFO fields reappear later in
        // PushOptions as FWVersion and FPVersion.
        Assert.Equal("OK", await _http.GetStringAsync("/iclock/getrequest?SN=PX3&INFO=Ver 8.0.4,5,0,12,10.0.0.9,10,7"));

        // PushDriver connects by DeviceId rather than by host and port, and SetTimeAsync leaves a
        // PushCommand in the queue for the clock to collect.
        await using (var dev = new PushDriver(_db).Create())
        {
            await dev.ConnectAsync(new DeviceConnectionOptions("", 0, DeviceId: id));
            await dev.SetTimeAsync(new DateTime(2024, 3, 5, 10, 20, 30));
        }
        long cmd;
        await using (var ctx = await _db.CreateDbContextAsync())
            cmd = (await ctx.PushCommands.SingleAsync()).Id;
        // Commands go out as "C:id:command" with CRLF.
        var line = $"C:{cmd}:SET OPTION DateTime=777118830\r\n";
        Assert.Equal(line, await _http.GetStringAsync("/iclock/getrequest?SN=PX3"));
        // Once a command has been handed out, the next poll does not repeat it.
        Assert.Equal("OK", await _http.GetStringAsync("/iclock/getrequest?SN=PX3"));
        // A clock that restarts before answering gets the command again.
        await _http.GetStringAsync("/iclock/cdata?SN=PX3");
        Assert.Equal(line, await _http.GetStringAsync("/iclock/getrequest?SN=PX3"));
        // devicecmd reports Return=0 for that id, which closes the command.
        Assert.Equal("OK", await PostAsync("/iclock/devicecmd?SN=PX3", $"ID={cmd}&Return=0&CMD=SET OPTION"));

        await using var check = await _db.CreateDbContextAsync();
        var c = await check.PushCommands.SingleAsync();
        // Done with return code 0 after two attempts, one for each time the command was sent. An
        // Operation row records the success.
        Assert.Equal((PushCommandStatus.Done, 0, 2), (c.Status, c.ReturnCode, c.Attempts));
        Assert.True((await check.Operations.SingleAsync()).Success);
        var options = (await check.Devices.SingleAsync()).PushOptions;
        Assert.Contains("FWVersion=Ver 8.0.4", options);
        Assert.Contains("FPVersion=10", options);
    }
}
