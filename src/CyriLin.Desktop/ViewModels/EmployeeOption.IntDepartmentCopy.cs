namespace CyriLin.Desktop.ViewModels;

/// <summary>Empleado a escoger en el combo.</summary>
public sealed record EmployeeOption(string UserId, string Name, int DepartmentId)
{
    /// <inheritdoc/>
    public override string ToString() => $"{UserId} — {Name}";
}
