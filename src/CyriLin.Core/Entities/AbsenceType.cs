namespace CyriLin.Core.Entities;

/// <summary>
/// Clase de ausencia justificada: define si el salario se descuenta o se paga.
/// </summary>
public enum AbsenceType
{
    /// <summary>
    /// The numbers are explicit, so new kinds should go after 3 rather than renumbering these.
    /// </summary>
    Vacation = 0,
    SickLeave = 1,
    PaidLeave = 2,
    UnpaidLeave = 3
}
