namespace CyriLin.Core.Entities;

/// <summary>
/// Asignación de un turno o una rotación a un empleado o a un departamento desde una fecha.
/// </summary>
public class ScheduleAssignment
{
    public int Id { get; set; }
    public string? EmployeeId { get; set; }
    public int? DepartmentId { get; set; }
    public int? ShiftTemplateId { get; set; }
    public int? RotationId { get; set; }
    public DateOnly From { get; set; }
    public DateOnly? To { get; set; }
    public string? Notes { get; set; }

    public bool AppliesOn(DateOnly d) => From <= d && (To is null || d <= To);
}
