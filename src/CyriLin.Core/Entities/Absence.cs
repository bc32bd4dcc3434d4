namespace CyriLin.Core.Entities;

/// <summary>Ausencia justificada de un empleado, de una fecha a otra (ambas incluidas).</summary>
public class Absence
{
    public int Id { get; set; }
    public string EmployeeId { get; set; } = "";
    public Employee Employee { get; set; } = null!;
    public AbsenceType Type { get; set; }
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }
    public string? Notes { get; set; }

    public bool Covers(DateOnly d) => From <= d && d <= To;
}
