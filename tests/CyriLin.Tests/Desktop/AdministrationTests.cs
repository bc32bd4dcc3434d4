/*
 * Exercises the administration pages through the MainWindowViewModel that NewShell builds: the
 * users page, the language menu, the audit log, the database-mode QR code and the update check.
 * AdminShellAsync migrates with an administrator account, signs in through LoginViewModel exactly
 * as the login window does, and builds the shell for that user, unlicensed. Each test body runs on
 * the UI thread through Session.Dispatch and returns true for it. Errors show up as shell.Status
 * messages, compared against L.T so the assertions follow the current language.
 */
using ClosedXML.Excel;
using CyriLin.Contracts;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Desktop.ViewModels;
using SkiaSharp;
using Velopack;
using Velopack.Locators;
using ZXing;

namespace CyriLin.Tests.Desktop;

/// <summary>The administration pages through the view models the main window builds: users, audit log,
/// the database-mode QR code and updates. These jobs do not ask for the licence.</summary>
[Collection("Desktop")]
public sealed class AdministrationTests : DesktopTest
{
    /// <summary>Signs in through the login view model as the login window does; null when refused.</summary>
    private async Task<AppUser?> LogInAsync(string user, string password)
    {
        // Each call builds a fresh LoginViewModel, so every sign-in goes through migration checks
        // and login from scratch.
        var login = new LoginViewModel(_db, applyMigrations: true, configError: null);
        await login.InitializeAsync();
        AppUser? signedIn = null;
        // The result comes only from the LoggedIn event; a refused login never raises it, so
        // signedIn stays null.
        login.LoggedIn += u => signedIn = u;
        login.UserName = user;
        login.Password = password;
        await login.LoginCommand.ExecuteAsync(null);
        return signedIn;
    }

    /// <summary>The shell App builds after a login (its own licence page, which refuses).</summary>
    private MainWindowViewModel Shell(AppUser user)
    {
        // CurrentActor is static; it is set before the shell is built so that actions the shell
        // writes are attributed to this user.
        CurrentActor.UserName = user.UserName;
        CurrentActor.Role = user.Role;
        return NewShell(user, licensed: false);
    }

    private async Task<MainWindowViewModel> AdminShellAsync()
    {
        // Clears the actor left by a previous test before migrating, so the setup is not
        // attributed to another user.
        CurrentActor.UserName = null;
        await MigrateAsync(withAdmin: true);
        // The null-forgiving operator is acceptable because MigrateAsync(withAdmin: true) creates
        // this account; if sign-in failed, Shell would throw on the null user.
        var shell = Shell((await LogInAsync("admin", "Clave2024x"))!);
        await shell.Users.LoadAsync();
        return shell;
    }

    [Fact]
    public Task UsersPage_AWeakPasswordIsRefused_AViewerSeesTodayAndReports_ResetAndDeactivate() => Session.Dispatch(async () =>
    {
        var shell = await AdminShellAsync();
        var users = shell.Users;
        users.NewCommand.Execute(null);
        users.UserName = "con sulta";
        // The user name is validated as it is typed: the space triggers the error, and the next
        // assignment clears it.
        Assert.Equal(L.T("El usuario solo admite letras, números, punto, guion y guion bajo."), users.UserNameError);
        users.UserName = "consulta";
        users.FullName = "Carla Consulta";
        users.Role = RoleOption.All.Single(r => r.Role == AppRole.Viewer);
        // Both password boxes get the same value, so only the length rule fails: six characters
        // against a minimum of eight.
        users.Password = users.Password2 = "corta1";
        var weak = L.T("La contraseña debe tener al menos 8 caracteres.");
        Assert.Equal(weak, users.PasswordError);
        // Save is still run to show the page refuses it: the message moves to the shell status and
        // no row is added.
        await users.SaveCommand.ExecuteAsync(null);
        Assert.Equal(weak, shell.Status.Message);
        Assert.DoesNotContain(users.Rows, r => r.UserName == "consulta");

        users.Password = users.Password2 = "Clave2024y";
        await users.SaveCommand.ExecuteAsync(null);
        Assert.Equal(AppRole.Viewer, users.Rows.Single(r => r.UserName == "consulta").Role);

        var viewer = Shell((await LogInAsync("consulta", "Clave2024y"))!);
        // A Viewer's shell lists only the today and reports pages; Where(IsPage) skips entries
        // that are not pages.
        Assert.Equal(new[] { "hoy", "reportes" }, viewer.Pages.Where(p => p.IsPage).Select(p => p.Key));

        // A reset password replaces the old one; a deactivated user can no longer sign in.
        users.Selected = users.Rows.Single(r => r.UserName == "consulta");
        users.Password = users.Password2 = "Nueva2024z";
        // ResetPassword applies to the selected row and uses the two password boxes, which were
        // just filled with the new value.
        await users.ResetPasswordCommand.ExecuteAsync(null);
        Assert.Null(await LogInAsync("consulta", "Clave2024y"));
        Assert.NotNull(await LogInAsync("consulta", "Nueva2024z"));
        // Deactivation goes through the ordinary save of the selected row; afterwards even the new
        // password is refused.
        users.IsActive = false;
        await users.SaveCommand.ExecuteAsync(null);
        Assert.Null(await LogInAsync("consulta", "Nueva2024z"));
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task TheLastAdministratorCannotTakeAwayItsOwnRoleOnTheUsersPage() => Session.Dispatch(async () =>
    {
        var shell = await AdminShellAsync();
        var users = shell.Users;
        users.Selected = users.Rows.Single(r => r.UserName == "admin");
        users.Role = RoleOption.All.Single(r => r.Role == AppRole.Viewer);
        // The signed-in administrator is editing its own row, and the page refuses that with its
        // own message.
        await users.SaveCommand.ExecuteAsync(null);

        Assert.True(shell.Status.IsError);
        Assert.Equal(L.T("No puede quitarse a sí mismo el rol de administrador ni desactivarse."), shell.Status.Message);
        // Reloading from the database shows the refusal wrote nothing, rather than trusting the
        // row in memory.
        await users.LoadAsync();
        Assert.Equal(AppRole.Admin, users.Rows.Single(r => r.UserName == "admin").Role);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task EnglishFromTheLanguageMenuTranslatesTextsAndFormatsDates() => Session.Dispatch(async () =>
    {
        var shell = await AdminShellAsync();
        try
        {
            // Setting Spanish first makes the command below a real switch, whatever an earlier
            // test left behind.
            L.SetLanguage("es"); // as App does at start
            await shell.SetLanguageCommand.ExecuteAsync("en");
            Assert.Equal("No license", shell.License.StatusText);
            // The long date pattern now follows the English culture, which shows the command
            // changes the thread culture as well as the texts.
            Assert.Equal("Tuesday, December 15, 2026", new DateTime(2026, 12, 15).ToString("D"));
            // The choice is persisted under the "lang" setting, so it survives a restart.
            Assert.Equal("en", SkinService.ReadSetting("lang"));
        }
        finally
        {
            // Restores Spanish for the next tests in the collection, which compare against Spanish
            // source texts.
            L.SetLanguage("es");
        }
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task TheAuditLogFindsTheLoginAndTheLogoutAndExportsThem() => Session.Dispatch(async () =>
    {
        var shell = await AdminShellAsync();
        // As App does on logout.
        shell.LogoutRequested += () => CyriLin.Data.Security.Audit.WriteAsync(_db, "Logout", L.T("Cierre de sesión."));
        await shell.LogoutCommand.ExecuteAsync(null);

        var audit = shell.Audit;
        // LoadActionsAsync fills the action filter's choices; the search then filters by actor
        // only.
        await audit.LoadActionsAsync();
        audit.Actor = "admin";
        await audit.SearchCommand.ExecuteAsync(null);
        // Rows come newest first: the logout is listed before the login that preceded it.
        Assert.Equal(new[] { "Logout", "Login" }, audit.Rows.Select(r => r.Action));

        using var xlsx = new MemoryStream();
        await audit.ExportAsync(xlsx);
        // The stream is rewound so XLWorkbook reads the workbook from its start.
        xlsx.Position = 0;
        using var book = new XLWorkbook(xlsx);
        var cells = book.Worksheet(1).CellsUsed().Select(c => c.GetString()).ToList();
        Assert.Contains("Login", cells);
        Assert.Contains("Logout", cells);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task TheMobileAppQrCodeOfAServerUrlDecodesBackWithServerQrParse() => Session.Dispatch(async () =>
    {
        var shell = await AdminShellAsync();
        shell.Company.Name = "Mi Empresa S.A.";
        var mode = shell.DatabaseMode;
        // Mode 2 is the mode whose QR code carries a public API URL; SelectModeCommand takes the
        // mode entry itself.
        mode.SelectModeCommand.Execute(mode.Modes.Single(m => m.Mode == 2));
        mode.PublicApiUrl = "https://api.example.test/asistencia/";

        // The rendered image read back as a QR code.
        using var png = new MemoryStream();
        mode.QrImage!.Save(png);
        using var decodedPng = SKBitmap.Decode(png.ToArray());
        // The decoded bitmap is copied to Bgra8888 so its raw bytes match the BGRA32 format given
        // to RGBLuminanceSource.
        using var image = decodedPng.Copy(SKColorType.Bgra8888);
        var decoded = new BarcodeReaderGeneric().Decode(
            new RGBLuminanceSource(image.Bytes, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
        // decoded?.Text hands null to ServerQr.Parse when nothing was recognised, so a failed read
        // fails the equality instead of throwing here.
        Assert.Equal(("https://api.example.test/asistencia/", "Mi Empresa S.A."), ServerQr.Parse(decoded?.Text));
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task AnUpdateCheckAgainstAnEmptyFeedFolderSaysTheAppIsUpToDate() => Session.Dispatch(async () =>
    {
        // Velopack's own test locator stands for an installed copy; the feed is a real, empty folder.
        if (!VelopackLocator.IsCurrentSet)
            VelopackApp.Build().SetLocator(new TestVelopackLocator("CyriLin", "1.0.0", Path.Combine(_dir, "packages"), null)).Run();
        // An existing folder with no packages serves as the feed, so the check finds no newer
        // version.
        var updates = new UpdatesViewModel { Url = Directory.CreateDirectory(Path.Combine(_dir, "feed")).FullName };
        await updates.CheckCommand.ExecuteAsync(null);

        Assert.False(updates.IsError, updates.Result);
        Assert.Equal(L.T("La app está al día."), updates.Result);
        // With nothing to install, the install command stays disabled.
        Assert.False(updates.InstallCommand.CanExecute(null));
        return true;
    }, CancellationToken.None);
}
