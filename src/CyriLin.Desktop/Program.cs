using System;
using System.Threading.Tasks;
using Avalonia;
using CyriLin.Desktop.Services;

namespace CyriLin.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // El mismo exe también corre como servicio de fondo; se resuelve antes de construir Avalonia.
        if (CyriLin.Service.ServiceHost.IsServiceRequest(args))
        {
            // Returning here keeps service mode clear of the Velopack hooks and the Avalonia UI.
            CyriLin.Service.ServiceHost.Run(args);
            return;
        }
        // Velopack runs first because install and update hook launches are handled here and may
        // exit the process before any UI starts.
        Velopack.VelopackApp.Build()
            // Primer arranque tras la instalación.
            .OnFirstRun(_ => UpdateService.JustInstalled = true)
            // Tras una actualización se recuerda la versión nueva.
            .OnRestarted(v => UpdateService.JustUpdatedTo = v.ToString())
            .Run();
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => { if (e.ExceptionObject is Exception ex) ErrorLog.Write("AppDomain", ex); };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            ErrorLog.Write("Task", e.Exception);
            // Marked observed after logging, so the exception is not escalated further.
            e.SetObserved();
        };
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia initialization; also used by the Avalonia designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
