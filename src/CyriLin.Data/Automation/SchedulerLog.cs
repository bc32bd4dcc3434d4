/*
 * Appends timestamped lines, tagged with the process id, to one log file per local day. A static
 * lock serializes writes within the process, and any I/O failure is swallowed.
 */
namespace CyriLin.Data.Automation
{
    /// <summary>Log común del Programador/servicio (un archivo por día en ProgramData\logs).</summary>
    public sealed class SchedulerLog
    {
        /// <summary>
        /// This lock is static, so every instance in the process shares it, even instances that
        /// point at different folders.
        /// </summary>
        private static readonly object Gate = new();
        private readonly string _folder;

        public SchedulerLog(string? folder = null) => _folder = folder ?? SchedulerPaths.LogFolder;

        public string CurrentFile => Path.Combine(_folder, $"descarga-{DateTime.Now:yyyyMMdd}.log");

        public void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(_folder);
                    File.AppendAllText(CurrentFile,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Environment.ProcessId}] {message}{Environment.NewLine}");
                }
            }
            catch { /* el log nunca debe tumbar la tarea */ }
        }
    }
}
