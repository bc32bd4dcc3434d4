using Avalonia.Headless;
using CyriLin.Data;
using CyriLin.Data.Diagnostics;
using CyriLin.Data.Licensing;
using CyriLin.Desktop.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace CyriLin.Tests.Desktop;

/// <summary>What the desktop tests share: the one headless session, a new folder for the settings with a new
/// SQLite file in it, and the licence gate as it was before the test.</summary>
public abstract class DesktopTest : IDisposable
{
    protected static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopTest).Assembly);

    protected readonly string _dir = Directory.CreateTempSubdirectory("cyrilin-desktop-").FullName;
    protected readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly Func<bool> _gate = LicenseGate.IsAllowed;

    protected DesktopTest()
    {
        SkinService.SettingsDirectory = _dir;
        _db = new SimpleDbContextFactory(false, $"Data Source={Path.Combine(_dir, "test.db")};Pooling=False");
    }

    public virtual void Dispose()
    {
        LicenseGate.IsAllowed = _gate;
        Directory.Delete(_dir, true);
    }
}
