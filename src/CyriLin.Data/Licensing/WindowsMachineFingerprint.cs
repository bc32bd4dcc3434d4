using System.Management;
using Microsoft.Win32;
using Dravonix.Licencias.Cliente;

namespace CyriLin.Data.Licensing;

/// <summary>Identifica el equipo por dos identificadores que no dependen de ningún
/// adaptador de red ni del disco: el MachineGuid de Windows y el UUID de la placa.</summary>
public sealed class WindowsMachineFingerprint : IMachineFingerprint
{
    private string? _cached; // no cambia en toda la vida del proceso

    /// <summary>
    /// Computed once and cached. Either part may be null when it cannot be read.
    /// </summary>
    public string Compute() => _cached ??= MachineFingerprint.FromParts("BIO", MachineGuid(), BoardUuid());

    /// <summary>UUID del producto según WMI. Se descarta un UUID vacío o de relleno
    /// (solo ceros, F o guiones); si no hay uno válido devuelve null.</summary>
    private static string? BoardUuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (ManagementBaseObject product in searcher.Get())
            {
                var uuid = product["UUID"]?.ToString();
                // Trimming dashes, F and 0 leaves nothing of a placeholder made of zeros or F.
                // Such a value is skipped and the next row is tried.
                if (!string.IsNullOrWhiteSpace(uuid) && uuid.Trim('-', 'F', 'f', '0').Length > 0) return uuid;
            }
        }
        catch { }
        return null;
    }

    private static string? MachineGuid()
    {
        // Off Windows, the machine name stands in for the MachineGuid.
        if (!OperatingSystem.IsWindows()) return Environment.MachineName; // fuera de Windows
        try
        {
            // Uses the 64-bit view so that a 32-bit process reads the same MachineGuid as a 64-bit
            // one.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // prohibido inventar un identificador
            return null;
        }
    }
}
