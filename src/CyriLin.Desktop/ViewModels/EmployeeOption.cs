namespace CyriLin.Desktop.ViewModels;

/// <summary>One employee in the picker (user id + name + department for department-based preview).</summary>
public sealed record EmployeeOption(string UserId, string Name, int? DepartmentId)
{
    /// <summary>
    /// Display text is the id, then the name; DepartmentId is left out.
    /// </summary>
    public override string ToString() => $"{UserId} — {Name}";
}
