namespace CyriLin.Contracts;

/// <summary>Resumen compacto "Mi asistencia" del trabajador.</summary>
public sealed record MySummaryResponse(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<FirstLastRowDto> Days,
    int TotalMinutes,
    string Total,
    int DaysWorked,
    int SingleDays);
