namespace CyriLin.Data.Reports;

/// <summary>
/// Values are explicit; changing or reusing one alters what existing numbers mean.
/// </summary>
public enum AttendanceReportKind
{
    Daily = 0,     // asistencias del rango
    Lateness = 1,   // retardos
    Overtime = 2,   // horas extra
    Absences = 3,   // faltas
    Payroll = 4,    // nómina
}
