using Avalonia.Headless;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Data;
using CyriLin.Data.Diagnostics;
using CyriLin.Data.Licensing;
using CyriLin.Data.Security;
using CyriLin.Desktop.ViewModels;
using CyriLin.Drivers.ZKTeco;
using CyriLin.Service.Push;
using Microsoft.EntityFrameworkCore;

namespace CyriLin.Tests.Desktop;

/// <summary>What the desktop tests share: the one headless session, a new folder for the settings with a new
/// SQLite file in it, and the licence gate as it was before the test.</summary>
public abstract class DesktopTest : IDisposable
{
    /// <summary>The headless session of the whole test assembly; also used by desktop tests without this fixture.</summary>
    internal static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopTest).Assembly);

    protected readonly string _dir = Directory.CreateTempSubdirectory("cyrilin-desktop-").FullName;
    protected readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly Func<bool> _gate = LicenseGate.IsAllowed;

    protected DesktopTest()
    {
        SkinService.SettingsDirectory = _dir;
        _db = new SimpleDbContextFactory(false, $"Data Source={Path.Combine(_dir, "test.db")};Pooling=False");
    }

    /// <summary>A signed-in administrator that is not in the database.</summary>
    protected static AppUser Admin => new() { UserName = "admin", FullName = "Ana Admin", Role = AppRole.Admin };

    /// <summary>Migrates the test's database as the programs do at start; <paramref name="withAdmin"/> also creates
    /// the account admin / Clave2024x.</summary>
    protected async Task MigrateAsync(bool withAdmin = false)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        await ctx.Database.MigrateAsync();
        if (withAdmin)
            Assert.Null(await AppAccounts.CreateAsync(ctx, "admin", "Ana Admin", "Clave2024x", AppRole.Admin));
    }

    /// <summary>The main window's view model over the test's database as App builds it after a login: both clock
    /// drivers, and a licence page opened by the test's own developer bypass (<paramref name="licensed"/>) or,
    /// without it, the shell's own licence page, which refuses.</summary>
    protected MainWindowViewModel NewShell(AppUser? user = null, bool licensed = true)
    {
        var drivers = new DriverRegistry(new IBiometricDriver[] { new ZkTecoDriver(), new PushDriver(_db) });
        var license = licensed
            ? new LicenseViewModel(new ProductLicense(BiometricoLicense.Options(null, null, null), null, null, null, null, null), _db, developerBypass: true)
            : null;
        return new MainWindowViewModel(_db, drivers, new AttendanceSyncService(drivers, _db), true, true,
            "SQLite", "Sqlite", "", user, "", license);
    }

    public virtual void Dispose()
    {
        LicenseGate.IsAllowed = _gate;
        Directory.Delete(_dir, true);
    }
}
