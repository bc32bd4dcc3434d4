namespace CyriLin.Core.Entities;

/// <summary>Empleado o departamento que puede marcar en un sitio.</summary>
public class SiteAssignment
{
    public int Id { get; set; }
    public string? EmployeeId { get; set; }
    public int? DepartmentId { get; set; }
}
