/*
 * Builds the paths under the common application-data folder that a user-level GUI and a SYSTEM
 * service share. On Windows it can optionally grant the built-in Users group Modify rights there.
 * It also reads and writes settings and status objects as indented JSON in that folder. Loads fall
 * back to a fresh default object, so callers never receive null. Saves go through a temporary
 * sibling file.
 */
using System.Text.Json;
namespace CyriLin.Data.Automation
{
    /// <summary>Rutas compartidas entre el GUI (usuario) y el servicio (SYSTEM).</summary>
    public static class SchedulerPaths
    {
        /// <summary>Carpeta compartida: %ProgramData%\CyriLin.</summary>
        public static string SharedFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyriLin");

        public static string SettingsFile => Path.Combine(SharedFolder, "scheduler.json");
        public static string StatusFile => Path.Combine(SharedFolder, "scheduler-status.json");
        public static string LogFolder => Path.Combine(SharedFolder, "logs");
        public static string LockFile => Path.Combine(SharedFolder, "descarga.lock");

        /// <summary>Carpeta de la copia del servicio.</summary>
        public static string ServiceBinFolder => Path.Combine(SharedFolder, "service");

        public const string ServiceName = "CyriLinDescarga";

        /// <summary>Crea la carpeta. Si se pide, da permiso de modificación a Usuarios sobre los archivos de datos y los logs.</summary>
        public static void EnsureSharedFolder(bool grantUsers = false)
        {
            Directory.CreateDirectory(SharedFolder);
            Directory.CreateDirectory(LogFolder);
            // The folders are created on every call. The permission step runs only when it is
            // requested and only on Windows, and any failure in it is ignored.
            if (!grantUsers || !OperatingSystem.IsWindows()) return;
            try
            {
                var usrs = new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
                // Raíz: la carpeta y sus archivos directos (no se propaga a subcarpetas como "service").
                GrantModify(SharedFolder, usrs,
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.NoPropagateInherit);
                // Unlike the root grant, this one passes down to subfolders and files at every
                // depth. Daily log files created later by either account therefore stay writable.
                GrantModify(LogFolder, usrs,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                        System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None);
            }
            catch { /* best-effort */ }
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static void GrantModify(string folder, System.Security.Principal.SecurityIdentifier sid,
            System.Security.AccessControl.InheritanceFlags inheritance,
            System.Security.AccessControl.PropagationFlags propagation)
        {
            // Reads the folder's current ACL, adds an Allow Modify rule for the given SID, and
            // writes the whole ACL back. Nothing changes on disk until SetAccessControl runs.
            var info = new DirectoryInfo(folder);
            var sec = info.GetAccessControl();
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                sid, System.Security.AccessControl.FileSystemRights.Modify,
                inheritance, propagation,
                System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(sec);
        }
    }

    /// <summary>Lee y escribe JSON plano en la carpeta compartida (escritura atómica).</summary>
    public static class SchedulerStore
    {
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        public static SchedulerSettings LoadSettings(string? file = null)
            => Load<SchedulerSettings>(file ?? SchedulerPaths.SettingsFile) ?? new SchedulerSettings();
        public static void SaveSettings(SchedulerSettings s, string? file = null)
            => Save(file ?? SchedulerPaths.SettingsFile, s);

        public static SchedulerStatus LoadStatus(string? file = null)
            => Load<SchedulerStatus>(file ?? SchedulerPaths.StatusFile) ?? new SchedulerStatus();
        public static void SaveStatus(SchedulerStatus s, string? file = null)
            => Save(file ?? SchedulerPaths.StatusFile, s);

        private static T? Load<T>(string file)
        {
            try
            {
                // A missing file and any read or parse exception both yield default. The public
                // Load methods replace that with a new object. JSON whose content is just null
                // also deserializes to null and gets the same fallback.
                if (!File.Exists(file)) return default;
                return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json);
            }
            catch { return default; } // archivo bloqueado/corrompido → valor por defecto
        }

        private static void Save<T>(string file, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The value is written to a .tmp sibling first and then moved over the target. Readers
            // therefore see either the old file or the complete new one. A .tmp file left behind
            // by a failed write is overwritten on the next save. Unlike Load, failures here
            // propagate to the caller.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
            File.Move(tmp, file, overwrite: true);
        }
    }
}
