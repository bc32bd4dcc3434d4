/*
 * Enrolls a fingerprint through EnrollmentService on the first of two fake ZKTeco clocks, then
 * checks that the user and finger end up on both clocks and in the database. The clocks are Device
 * rows pointing at loopback ports, and the service reaches them through DriverRegistryConnector
 * over the ZKTeco driver.
 */
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Drivers.ZKTeco;
using CyriLin.Enrollment;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Data;
using CyriLin.Enrollment.Services;
using CyriLin.Tests.Data;
using Microsoft.EntityFrameworkCore;
using ZkClock;

namespace CyriLin.Tests.Enrollment;

public class EnrollmentServiceTests
{
    [Fact]
    public async Task Enrolling_on_a_clock_writes_the_user_and_finger_there_and_copies_both_to_the_other_clock()
    {
        using var entrance = ZkClockServer.Start("");
        using var office = ZkClockServer.Start("");
        await using var db = TestDb.NewInMemory();
        // On the clock, the Enroller privilege is expected as 2 and the card text "4455" as the
        // number 4455.
        db.Employees.Add(new Employee { UserId = "1001", Name = "Ana Peña", CardNumber = "4455", Privilege = UserPrivilege.Enroller });
        var devices = new[] { entrance, office }.Select(c => new Device
            { Name = $"Reloj {c.Port}", DriverId = "zkteco-tcp", Host = "127.0.0.1", Port = c.Port, IsActive = true }).ToList();
        db.Devices.AddRange(devices);
        await db.SaveChangesAsync();
        var service = new EnrollmentService(db, new DriverRegistryConnector(new DriverRegistry([new ZkTecoDriver()])),
            EnrollmentDefaults.CreateRegistry([]));

        // Enrolls finger index 6 on the entrance clock only; the office clock receives its copy
        // from the service.
        var outcome = await service.EnrollOnDeviceAsync("1001", devices[0].Id, BiometricType.Fingerprint, 6);

        Assert.True(outcome.Success, outcome.Message);
        var stored = Assert.Single(db.Set<StoredTemplate>());
        foreach (var clock in new[] { entrance, office })
        {
            var user = Assert.Single(clock.Users);
            Assert.Equal(("1001", "Ana Peña", 2, 4455u), (user.UserId, user.Name, user.Privilege, user.Card));
            var finger = Assert.Single(clock.Fingers);
            // On each clock the finger is tied to the uid that clock gave the user, and its bytes
            // equal the single stored template.
            Assert.Equal((user.Uid, 6), (finger.Uid, finger.Finger));
            Assert.Equal(stored.Data, finger.Template);
        }
        // One DeviceUsers row is expected for each clock holding the user.
        Assert.Equal(2, await db.DeviceUsers.CountAsync(u => u.UserId == "1001"));
    }
}
