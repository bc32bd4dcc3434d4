/*
 * Builds display data for a user table and a role picker: AppUserRow turns a user's role, active
 * flag and last login into localized text, and RoleOption lists four selectable roles, each shown
 * by its role name.
 */
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Una fila de la tabla de usuarios.</summary>
public sealed record AppUserRow(int Id, string UserName, string FullName, AppRole Role, bool IsActive,
    DateTime? LastLoginUtc, string? EmployeeId = null, bool MustChangePassword = false)
{
    public string RoleText => Permissions.RoleName(Role);
    public string Active => IsActive ? L.T("Sí") : L.T("No");
    /// <summary>
    /// Converts the stored UTC time to local time before formatting; a null value shows the
    /// localized "Nunca" text instead.
    /// </summary>
    public string LastLogin => LastLoginUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? L.T("Nunca");
    /// <summary>
    /// Records the value of L.Language at the moment the row is created, unless an initializer sets
    /// it.
    /// </summary>
    public string Lang { get; init; } = L.Language;
}

/// <summary>Opción del combo de rol.</summary>
public sealed record RoleOption(AppRole Role)
{
    public static readonly IReadOnlyList<RoleOption> All =
    [
        new(AppRole.Admin),
        new(AppRole.HumanResources),
        new(AppRole.Viewer),
        new(AppRole.Employee)
    ];

    /// <summary>
    /// Returning the role name lets a combo box show readable text without a display template.
    /// </summary>
    public override string ToString() => Permissions.RoleName(Role);
}
