using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Datos de empleado para el grid.
/// Lang se incluye para que el cambio de idioma re-dibuje el grid (Todos/Dept/Cargo).</summary>
public sealed record EmployeeRow(
    string UserId,
    string Name,
    string Card,
    string Devices,
    DateTime? LastPunch,
    string? Department = null,
    string? Position = null,
    string? Assigned = null,
    string Biometrics = "")
{
    /// <summary>Idioma activo. Parte de la igualdad del record: al cambiar el
    /// idioma las filas cambian y el grid las re-renderiza traducidas.</summary>
    public string Lang { get; init; } = L.Language;

    /// <summary>Asignación (sucursales) ya traducida; "Todos" si no hay.</summary>
    public string AssignedText => string.IsNullOrEmpty(Assigned) ? L.T("Todos") : Assigned;
}
