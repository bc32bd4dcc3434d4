namespace CyriLin.Core.Entities;

/// <summary>
/// Tipo de inconsistencia detectada al procesar los marcajes.
/// </summary>
public enum InconsistencyType
{
    /// <summary>
    /// The numbering doesn't match the InconsistencyKinds bits: PauseOutsideShift is 4 here but bit
    /// 6 there.
    /// </summary>
    Late = 0,
    EarlyLeave = 1,
    Incomplete = 2,
    Pause = 3,
    PauseOutsideShift = 4,
    Absence = 5,
    Overtime = 6,
}
