/*
 * Runs the ZKTeco TCP driver against a ZkClockServer loaded from a text script of options, comm
 * key, users and punches. The driver is reached only through DriverRegistry by its "zkteco-tcp"
 * key. One test walks a whole session: device info, users, punches, setting the time, and clearing
 * the log. The other checks that a wrong comm key and an unknown driver key are both refused.
 */
using CyriLin.Core.Abstractions;
using CyriLin.Drivers.ZKTeco;
using ZkClock;

namespace CyriLin.Tests.Drivers;

public class ZkTecoDriverTests
{
    /// <summary>
    /// Pipe-separated records the fake clock loads. The second user line stops after its privilege
    /// field, and the expected user has null for the two fields that follow while the last still
    /// reads "1".
    /// </summary>
    private const string Data = """
        option|SerialNumber|SN-0001
        option|DeviceName|MB20
        option|Platform|ZMM220
        option|Firmware|Ver 6.60
        commkey|1234
        user|1|1001|Ana Peña|0|4455|12|1
        user|2|A-7|Luis|14
        punch|1001|2024-03-05 08:01:02|0|1
        punch|A-7|2024-03-05 08:05:00|1|15
        """;

    private static readonly DriverRegistry Registry = new([new ZkTecoDriver()]);

    private static async Task<IBiometricDevice> ConnectAsync(ZkClockServer clock, int commKey)
    {
        // Each call creates a new device and connects it to the server's loopback port with the
        // given comm key.
        var dev = Registry.Get("zkteco-tcp").Create();
        await dev.ConnectAsync(new DeviceConnectionOptions("127.0.0.1", clock.Port, commKey));
        return dev;
    }

    [Fact]
    public async Task Reads_users_and_punches_sets_the_time_and_clears()
    {
        using var clock = ZkClockServer.Start(Data);
        await using var dev = await ConnectAsync(clock, 1234);

        var info = await dev.GetDeviceInfoAsync();
        Assert.Equal(("SN-0001", "MB20", "Ver 6.60", "ZMM220"), (info.SerialNumber, info.Model, info.Firmware, info.Platform));
        // The counts match the two user lines and the two punch lines of the script.
        Assert.Equal((2, 2), (info.UserCount, info.AttendanceCount));

        var users = await dev.GetUsersAsync();
        Assert.Equal(new BiometricUser("1001", "Ana Peña", 1, UserPrivilege.User, "4455", "12", "1"), users[0]);
        Assert.Equal(new BiometricUser("A-7", "Luis", 2, UserPrivilege.Admin, null, null, "1"), users[1]);

        var punches = await dev.GetAttendanceAsync();
        Assert.Equal(new AttendancePunch("1001", new DateTime(2024, 3, 5, 8, 1, 2), VerifyMode.Fingerprint, PunchState.CheckIn, 0, 1, 0), punches[0]);
        Assert.Equal(new AttendancePunch("A-7", new DateTime(2024, 3, 5, 8, 5, 0), VerifyMode.Face, PunchState.CheckOut, 0, 15, 1), punches[1]);

        await dev.SetTimeAsync(new DateTime(2031, 12, 31, 23, 59, 0));
        // The clock keeps running after being set, so up to 30 seconds past the set time is
        // accepted.
        Assert.InRange(clock.Now, new DateTime(2031, 12, 31, 23, 59, 0), new DateTime(2031, 12, 31, 23, 59, 30));

        await dev.ClearAttendanceAsync();
        Assert.Empty(clock.Punches);
        Assert.Empty(await dev.GetAttendanceAsync());
    }

    [Fact]
    public async Task A_wrong_comm_key_or_an_unknown_driver_is_refused()
    {
        using var clock = ZkClockServer.Start(Data);
        // The script holds key 1234, so connecting with 4321 throws BiometricDeviceException.
        // Asking the registry for an unregistered key throws KeyNotFoundException.
        await Assert.ThrowsAsync<BiometricDeviceException>(() => ConnectAsync(clock, 4321));
        Assert.Throws<KeyNotFoundException>(() => Registry.Get("nope"));
    }
}
