namespace CyriLin.Data.Automation
{
    /// <summary>Resultado de la última ejecución de un dispositivo.</summary>
    public sealed record DeviceRunResult(
        int DeviceId,
        string Name,
        bool Ok,
        int NewPunches,
        int PunchesRead,
        int Attempts,
        string Message,
        DateTime AtUtc)
    {
        /// <summary>Memoria del firmware al cerrar la sesión.</summary>
        public int? MemoryPercent { get; init; }
    }
    /// <summary>Estado que publica el servicio en el disco para el GUI.</summary>
    public sealed record SchedulerStatus
    {
        public DateTime? LastRunStartUtc { get; init; }
        public DateTime? LastRunEndUtc { get; init; }
        public DateTime? NextRunUtc { get; init; }
        /// <summary>
        /// Empty string rather than null when the status has not recorded a runner.
        /// </summary>
        public string Runner { get; init; } = "";
        /// <summary>
        /// Defaults to an empty list so a missing or default status never has null Devices.
        /// </summary>
        public List<DeviceRunResult> Devices { get; init; } = new();

        /// <summary>Día en que se hizo la sincronización horaria.</summary>
        public DateOnly? LastTimeSyncDay { get; init; }
    }
}
