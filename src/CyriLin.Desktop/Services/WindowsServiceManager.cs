using System.ServiceProcess;
using CyriLin.Core.Localization;
using CyriLin.Data.Automation;
using static CyriLin.Desktop.Services.ElevatedPowerShell;

namespace CyriLin.Desktop.Services;

/// <summary>Estado del servicio de descarga en el administrador de servicios de Windows.</summary>
public enum ServiceState { Unknown, NotInstalled, Stopped, Running, Pending }

/// <summary>
/// El servicio de Windows <see cref="SchedulerPaths.ServiceName"/>: corre este mismo programa, desde
/// una copia en <see cref="SchedulerPaths.ServiceBinFolder"/>, con el argumento de servicio
/// (<see cref="CyriLin.Service.ServiceHost.ServiceArgument"/>). Cada
/// acción pide permiso de administrador y devuelve el texto del error, o null si salió bien.
/// </summary>
public static class WindowsServiceManager
{
    /// <summary>El estado del servicio <paramref name="serviceName"/>; por omisión, el de descarga.</summary>
    public static ServiceState GetState(string serviceName = SchedulerPaths.ServiceName)
    {
        if (!OperatingSystem.IsWindows()) return ServiceState.Unknown;
        try
        {
            using var sc = new ServiceController(serviceName);
            return sc.Status switch
            {
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                _ => ServiceState.Pending,
            };
        }
        // El servicio no existe.
        catch (InvalidOperationException) { return ServiceState.NotInstalled; }
        catch { return ServiceState.Unknown; }
    }

    /// <summary>Copia el programa a la carpeta del servicio y lo instala, o lo actualiza, con arranque automático.</summary>
    public static Task<string?> InstallOrUpdateAsync()
    {
        var exe = Path.GetFileName(Environment.ProcessPath) ?? "CyriLin.exe";
        return RunAsync(
            $"$src = {Quote(AppContext.BaseDirectory.TrimEnd('\\', '/'))}; $dst = {Quote(SchedulerPaths.ServiceBinFolder)}",
            "if (Get-Service $svc -ErrorAction SilentlyContinue) { Stop-Service $svc -Force -ErrorAction SilentlyContinue; Start-Sleep 2 }",
            "New-Item -ItemType Directory -Force $dst | Out-Null",
            "robocopy $src $dst /MIR /R:3 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null",
            "if ($LASTEXITCODE -ge 8) { exit $LASTEXITCODE }",
            $"$bin = '\"' + (Join-Path $dst {Quote(exe)}) + '\" {CyriLin.Service.ServiceHost.ServiceArgument}'",
            "if (-not (Get-Service $svc -ErrorAction SilentlyContinue)) { New-Service -Name $svc -BinaryPathName $bin -DisplayName 'CyriLin - Descarga de marcas' -StartupType Automatic | Out-Null }",
            "else { sc.exe config $svc binPath= $bin start= auto | Out-Null }",
            "Start-Service $svc");
    }

    public static Task<string?> StartAsync() => RunAsync("Start-Service $svc");

    public static Task<string?> StopAsync() => RunAsync("Stop-Service $svc -Force");

    /// <summary>Quita el servicio y su copia del programa; las marcas y los ajustes quedan.</summary>
    public static Task<string?> UninstallAsync() => RunAsync(
        $"$dst = {Quote(SchedulerPaths.ServiceBinFolder)}",
        "if (Get-Service $svc -ErrorAction SilentlyContinue) { Stop-Service $svc -Force -ErrorAction SilentlyContinue; Start-Sleep 2; sc.exe delete $svc | Out-Null }",
        "if (Test-Path $dst) { Remove-Item -Recurse -Force $dst -ErrorAction SilentlyContinue }");

    /// <summary>Regla de entrada TCP para el puerto de los relojes PUSH.</summary>
    public static Task<string?> OpenFirewallPortAsync(int port) => RunAsync(
        $"$rule = {Quote($"CyriLin PUSH {port}")}",
        "Get-NetFirewallRule -DisplayName $rule -ErrorAction SilentlyContinue | Remove-NetFirewallRule",
        $"New-NetFirewallRule -DisplayName $rule -Direction Inbound -Protocol TCP -LocalPort {port} -Action Allow | Out-Null");

    private static async Task<string?> RunAsync(params string[] lines)
    {
        var script = string.Join(Environment.NewLine,
            new[] { "$ErrorActionPreference = 'Stop'", $"$svc = {Quote(SchedulerPaths.ServiceName)}" }
                .Concat(lines).Append("exit 0"));
        var (code, error) = await ElevatedPowerShell.RunAsync(script);
        return error ?? (code == 0 ? null : L.F("La operación terminó con error ({0}).", code));
    }
}
