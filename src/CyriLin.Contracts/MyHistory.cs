namespace CyriLin.Contracts;

/// <summary>KPIs agregados de una semana del empleado (vista personal).</summary>
public sealed record WeekKpisDto(
    int DaysWorked,
    int OnTimeDays,
    int LateDays,
    int LateMinutes,
    int OvertimeMinutes,
    int WorkedMinutes,
    int Absences);

/// <summary>Respuesta de <c>/odata/attendance/my-history</c>: una semana de detalle diario + KPIs.</summary>
public sealed record MyHistoryResponse(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<DayStatusDto> Days,
    WeekKpisDto Week);
