using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using CyriLin.Data.Automation;

namespace CyriLin.Service;

/// <summary>
/// Modo servicio del programa: el mismo ejecutable, instalado como servicio de Windows
/// (<see cref="SchedulerPaths.ServiceName"/>) con el argumento <see cref="ServiceArgument"/>,
/// corre <see cref="ServiceWorker"/> sin ventana. Fuera de Windows corre como proceso de consola.
/// </summary>
public static class ServiceHost
{
    /// <summary>Argumento con el que el administrador de servicios arranca el programa.</summary>
    public const string ServiceArgument = "--service";

    public static bool IsServiceRequest(string[] args) =>
        args.Contains(ServiceArgument, StringComparer.OrdinalIgnoreCase) || WindowsServiceHelpers.IsWindowsService();

    /// <summary>
    /// Bloquea hasta que el servicio se detiene (o Ctrl+C en consola). The arguments are not handed
    /// to the host's configuration: the service reads its own settings file.
    /// </summary>
    public static void Run(string[] args) =>
        Host.CreateDefaultBuilder()
            .UseWindowsService(o => o.ServiceName = SchedulerPaths.ServiceName)
            .ConfigureServices(s => s.AddHostedService(_ => new ServiceWorker()))
            .Build()
            .Run();
}
