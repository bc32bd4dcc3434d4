/*
 * Holds one login account as a plain record whose properties map to the AppUsers columns.
 */
namespace CyriLin.Core.Entities;

/// <summary>Usuario de la aplicación (no del reloj).</summary>
public class AppUser
{
    public int Id { get; set; }
    /// <summary>Guardado normalizado; único.</summary>
    public string UserName { get; set; } = "";
    public string FullName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public AppRole Role { get; set; }
    public bool IsActive { get; set; }
    public bool MustChangePassword { get; set; }
    /// <summary>
    /// Plain text with no foreign key, so nothing ties it to an existing employee.
    /// </summary>
    public string? EmployeeId { get; set; }
    public DateTime? LastLoginUtc { get; set; }
}
