namespace CyriLin.Core.Entities;

/// <summary>
/// Unidad del ciclo de rotación de un turno: días o semanas.
/// </summary>
public enum RotationUnit
{
    /// <summary>
    /// Because Days is 0, it is the default value for an unset field.
    /// </summary>
    Days = 0,
    Weeks = 1,
}
