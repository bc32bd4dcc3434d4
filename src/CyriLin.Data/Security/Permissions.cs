using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Security;

/// <summary>
/// Qué páginas ve cada rol. Administrador: todo. RR. HH.: empleados, enrolamiento, horarios y
/// reportes. Consulta: solo Hoy y Reportes. El empleado solo usa la app móvil.
/// </summary>
public static class Permissions
{
    static readonly string[] HumanResourcesPages = ["empleados", "enrolamiento", "horarios", "reportes"];
    static readonly string[] ViewerPages = ["hoy", "reportes"];

    public static bool CanSee(AppRole role, string page) => role switch
    {
        AppRole.Admin => true,
        AppRole.HumanResources => HumanResourcesPages.Contains(page),
        AppRole.Viewer => ViewerPages.Contains(page),
        _ => false,
    };

    /// <summary>Puede modificar datos (no solo consultarlos).</summary>
    public static bool CanEdit(AppRole role) => role is AppRole.Admin or AppRole.HumanResources;

    public static string RoleName(AppRole role) => role switch
    {
        AppRole.Admin => L.T("Administrador"),
        AppRole.HumanResources => L.T("RR. HH."),
        AppRole.Viewer => L.T("Consulta"),
        AppRole.Employee => L.T("Empleado"),
        _ => role.ToString(),
    };
}
