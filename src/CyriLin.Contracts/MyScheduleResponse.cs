namespace CyriLin.Contracts;

/// <summary>Respuesta de <c>/odata/attendance/my-schedule</c>: el horario asignado al empleado
/// rango por rango. El día sin shift se devuelve igual
/// (<see cref="ShiftDayDto.IsRestDay"/>/<see cref="ShiftDayDto.IsNotConfigured"/> en true).</summary>
public sealed record MyScheduleResponse(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<ShiftDayDto> Days);
