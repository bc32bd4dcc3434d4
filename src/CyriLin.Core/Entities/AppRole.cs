namespace CyriLin.Core.Entities;

/// <summary>
/// Rol de un usuario de la APLICACIÓN (operadores y administradores). Es
/// independiente del privilegio dentro del reloj (<see cref="Abstractions.UserPrivilege"/>):
/// uno controla quién entra al software administrativo, el otro lo que se
/// inscribe en el dispositivo biométrico.
/// </summary>
public enum AppRole
{
    /// <summary>Administrador de la aplicación (y del sistema).</summary>
    Admin = 0,

    /// <summary>Recursos Humanos.</summary>
    HumanResources = 1,

    /// <summary>Consulta la información sin modificarla.</summary>
    Viewer = 2,

    /// <summary>Empleado.</summary>
    Employee = 3,
}
