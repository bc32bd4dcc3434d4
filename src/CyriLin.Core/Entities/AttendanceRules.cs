/*
 * Holds the attendance calculation settings as one mutable record; its initializers supply a value
 * for every column of the single-row AttendanceRules table.
 */
namespace CyriLin.Core.Entities;

/// <summary>
/// Reglas de cálculo de la jornada (una sola fila, Id 1). Un objeto nuevo lleva los valores
/// sugeridos.
/// </summary>
public class AttendanceRules
{
    public int Id { get; set; }
    /// <summary>
    /// With the defaults, 06:00 to 19:00 spans 13 hours and 19:00 to the next 06:00 spans 11.
    /// </summary>
    public TimeOnly DayStart { get; set; } = new(6, 0);
    public TimeOnly NightStart { get; set; } = new(19, 0);
    public int DailyHours { get; set; } = 8;
    public int WeeklyHours { get; set; } = 44;
    public int OvertimeSurchargePercent { get; set; } = 100;
    public int NightSurchargePercent { get; set; } = 25;
    public int DefaultToleranceMinutes { get; set; } = 10;
    public int DuplicatePunchMinutes { get; set; } = 2;
    /// <summary>
    /// In hours, the window defaults are 4 h (240 minutes) and 8 h (480 minutes).
    /// </summary>
    public int EarlyWindowMinutes { get; set; } = 240;
    public int LateWindowMinutes { get; set; } = 480;
    public bool OvertimeBeforeShift { get; set; }
    public int OvertimeEntryBlockMinutes { get; set; } = 30;
    public int OvertimeExitBlockMinutes { get; set; } = 1;
    public int RepeatedPunchMinutes { get; set; } = 15;
    public int OvertimeExitToleranceMinutes { get; set; } = 15;
    public bool OvertimeRequiresAuthorization { get; set; }
}
