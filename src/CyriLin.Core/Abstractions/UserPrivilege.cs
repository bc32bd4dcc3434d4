namespace CyriLin.Core.Abstractions;

/// <summary>
/// Privilegio de un usuario dentro del dispositivo biométrico.
/// </summary>
public enum UserPrivilege
{
    /// <summary>
    /// The values are not contiguous (0, 2, 6, 14), so casting any other number yields an unnamed
    /// member.
    /// </summary>
    User = 0,
    Enroller = 2,
    Manager = 6,
    Admin = 14,
}
