/*
 * Runs one service-worker cycle against a fake clock server and a freshly migrated file database
 * holding one device. It then checks that the licence block reaches the log file and that the
 * status file records a failed device. It also checks that no attendance rows were stored.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Data.Automation;
using CyriLin.Data.Licensing;
using CyriLin.Service;
using CyriLin.Tests.Data;
using ZkClock;

namespace CyriLin.Tests.Service;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so no concurrent test sees or changes the
/// static LicenseGate value.
/// </summary>
[Collection("LicenseGate")]
public class ServiceWorkerTests
{
    [Fact]
    public async Task A_service_cycle_without_a_licence_logs_that_the_licence_blocks_the_download()
    {
        // The clock serves one punch record, which the assertions expect never to reach the
        // database.
        using var clock = ZkClockServer.Start("punch|1001|2026-12-09 08:01:02|0|1");
        var dir = Directory.CreateTempSubdirectory("cyrilin-service-").FullName;
        var settings = new SchedulerSettings
        {
            Mode = AutoDownloadMode.Service, TimeSyncEnabled = false,
            ConnectionString = $"Data Source={Path.Combine(dir, "datos.db")};Pooling=False",
        };
        // The worker reads its settings from this file, so it must be written before the worker is
        // built.
        SchedulerStore.SaveSettings(settings, Path.Combine(dir, "scheduler.json"));
        await using (var ctx = new SettingsDbContextFactory(settings).CreateDbContext())
        {
            await ctx.Database.MigrateAsync();
            ctx.Devices.Add(TestDb.Entrada(clock.Port));
            await ctx.SaveChangesAsync();
        }

        // The static gate value is saved so the finally block restores it, even if the cycle
        // throws.
        var gate = LicenseGate.IsAllowed;
        try
        {
            var worker = new ServiceWorker(Path.Combine(dir, "scheduler.json"), Path.Combine(dir, "status.json"),
                Path.Combine(dir, "descarga.lock"), Path.Combine(dir, "logs"));
            await worker.RunCycleAsync();
        }
        finally { LicenseGate.IsAllowed = gate; }

        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "logs")).Single());
        Assert.Contains($"Entrada: error en el intento 1: {LicenseGate.BlockedMessage}", log);
        var status = SchedulerStore.LoadStatus(Path.Combine(dir, "status.json"));
        Assert.Equal(ServiceWorker.Runner, status.Runner);
        // There is exactly one status entry because exactly one device was seeded above.
        Assert.False(Assert.Single(status.Devices).Ok);
        await using var check = new SettingsDbContextFactory(settings).CreateDbContext();
        Assert.Empty(check.AttendanceLogs);
    }
}
