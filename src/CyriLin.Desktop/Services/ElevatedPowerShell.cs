using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.Services;

/// <summary>
/// Corre un script de PowerShell como administrador (Windows pide el permiso). Sin Windows o sin
/// PowerShell, el arranque falla y se devuelve ese error.
/// </summary>
internal static class ElevatedPowerShell
{
    /// <summary>El código de salida del script, o el texto del error si no llegó a correr.</summary>
    public static async Task<(int ExitCode, string? Error)> RunAsync(string script)
    {
        // Con BOM, PowerShell 5 lee bien los acentos del script.
        var file = Path.Combine(Path.GetTempPath(), $"cyrilin-{Guid.NewGuid():N}.ps1");
        await File.WriteAllTextAsync(file, script, new UTF8Encoding(true));
        try
        {
            var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{file}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(psi);
            if (process is null) return (-1, L.T("No se pudo iniciar el proceso."));
            await process.WaitForExitAsync();
            return (process.ExitCode, null);
        }
        // 1223 = ERROR_CANCELLED: el usuario dijo que no en el aviso de Windows.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return (-1, L.T("Se canceló el permiso de administrador."));
        }
        catch (Exception ex)
        {
            return (-1, L.T("No se pudo iniciar el proceso.") + " " + ex.GetBaseException().Message);
        }
        finally
        {
            try { File.Delete(file); } catch { /* el temporal se limpia solo */ }
        }
    }

    /// <summary>Literal de PowerShell entre comillas simples.</summary>
    public static string Quote(string s) => "'" + s.Replace("'", "''") + "'";
}
