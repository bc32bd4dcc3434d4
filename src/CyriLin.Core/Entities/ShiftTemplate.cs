namespace CyriLin.Core.Entities;

/// <summary>
/// Turno: horario de entrada y salida, tolerancias, pausa y días en que aplica.
/// </summary>
public class ShiftTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    public TimeOnly Start { get; set; }
    public TimeOnly End { get; set; }
    public bool CrossesMidnight { get; set; }
    public int LateToleranceMinutes { get; set; }
    public int EarlyLeaveToleranceMinutes { get; set; }
    public BreakMode BreakMode { get; set; }
    public int BreakMinutes { get; set; }
    public int OvertimeAfterMinutes { get; set; }
    public WorkDays Days { get; set; }
    public string Color { get; set; } = "#3B82F6";
    /// <summary>True for a new shift: the suggested shifts don't set it.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>De la entrada a la salida, sumando 24 h si el turno pasa la medianoche.</summary>
    public TimeSpan Span => End - Start + (CrossesMidnight ? TimeSpan.FromDays(1) : TimeSpan.Zero);

    /// <summary>Tiempo de trabajo esperado: la duración menos la pausa, salvo sin pausa.</summary>
    public TimeSpan ExpectedWork => BreakMode == BreakMode.None
        ? Span : Span - TimeSpan.FromMinutes(Math.Min(BreakMinutes, Span.TotalMinutes));

    /// <summary>El código del turno o, sin él, las iniciales de su nombre.</summary>
    public string? DisplayCode => !string.IsNullOrWhiteSpace(Code) ? Code
        : Name.Trim().Length == 0 ? null
        : string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0])));
}
