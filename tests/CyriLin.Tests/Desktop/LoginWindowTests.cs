using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Desktop;
using CyriLin.Desktop.ViewModels;
using CyriLin.Desktop.Views;

[assembly: AvaloniaTestApplication(typeof(CyriLin.Tests.Desktop.LoginWindowTests))]

namespace CyriLin.Tests.Desktop;

/// <summary>Desktop tests share one headless session and the globals (licence gate, language): they run alone.</summary>
[CollectionDefinition("Desktop", DisableParallelization = true)]
public sealed class DesktopCollection;

/// <summary>The desktop's start: the login window over a new SQLite file, the first administrator,
/// the main window with its menu, and a refused password. Runs on Avalonia's headless platform; desktop
/// test classes share the "Desktop" collection so that they never run at the same time.</summary>
[Collection("Desktop")]
public sealed class LoginWindowTests : DesktopTest
{
    /// <summary>The desktop's App on the headless platform, one session for the whole test assembly; drawn with
    /// Skia, so that images (the QR code) hold their pixels.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Shows the login window as App does and waits for its view model to be ready.</summary>
    private async Task<(LoginWindow Window, LoginViewModel Vm)> OpenLoginAsync()
    {
        var vm = new LoginViewModel(_db, applyMigrations: true, configError: null);
        var window = new LoginWindow { DataContext = vm };
        window.Show();
        for (var i = 0; i < 200 && !vm.IsReady && !vm.IsError; i++) await Task.Delay(25);
        Assert.True(vm.IsReady, vm.Message);
        return (window, vm);
    }

    [Fact]
    public Task FirstAdministratorLogsInAndTheMainWindowShowsTheMenu() => Session.Dispatch(async () =>
    {
        var (login, vm) = await OpenLoginAsync();
        Assert.True(vm.IsCreate);

        MainWindow? main = null;
        MainWindowViewModel? shell = null;
        vm.LoggedIn += user =>
        {
            // As App does on LoggedIn, with the licence check bypassed for the test only.
            CurrentActor.UserName = user.UserName;
            CurrentActor.Role = user.Role;
            shell = NewShell(user);
            main = App.OpenMainWindow(shell, login, _ => { });
        };
        vm.FullName = "Ana Admin";
        vm.Password = vm.Password2 = "Clave2024x";
        await vm.CreateAdminCommand.ExecuteAsync(null);

        Assert.NotNull(main);
        try
        {
            // The shell's start-up (migrate, load every page) ends with the ready message.
            var ready = L.F("Listo. Base de datos: {0}", "SQLite");
            for (var i = 0; i < 400 && shell!.Status.Message != ready; i++) await Task.Delay(25);
            Assert.Equal(ready, shell!.Status.Message);
            Assert.False(login.IsVisible);
            var menu = main!.GetVisualDescendants().OfType<ListBox>().Single(l => l.Classes.Contains("sidebar"));
            var pages = menu.Items.OfType<NavigationItem>().Where(p => p.IsPage).Select(p => p.Key).ToList();
            Assert.Equal("hoy", pages[0]);
            Assert.Contains("licencia", pages);
            Assert.True(shell!.ShowHoy);
            Assert.Equal(AppRole.Admin, shell.CurrentUser.Role);
        }
        finally
        {
            shell?.Shutdown();
            main?.Close();
        }
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task WrongPasswordShowsTheErrorText() => Session.Dispatch(async () =>
    {
        await MigrateAsync(withAdmin: true);
        var (login, vm) = await OpenLoginAsync();
        Assert.True(vm.IsLogin);
        var loggedIn = false;
        vm.LoggedIn += _ => loggedIn = true;

        vm.UserName = "admin";
        vm.Password = "Otra2024x";
        await vm.LoginCommand.ExecuteAsync(null);

        Assert.False(loggedIn);
        Assert.True(vm.IsError);
        Assert.Contains(login.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == vm.Message && vm.Message.Length > 0);
        login.Close();
        return true;
    }, CancellationToken.None);
}
