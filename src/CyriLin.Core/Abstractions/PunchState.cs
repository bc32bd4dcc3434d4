namespace CyriLin.Core.Abstractions;

/// <summary>
/// Tipo de marcaje registrado por el dispositivo.
/// </summary>
public enum PunchState
{
    /// <summary>
    /// Unknown is -1, outside the 0–5 range of the real punch types.
    /// </summary>
    Unknown = -1,
    CheckIn = 0,
    CheckOut = 1,
    BreakOut = 2,
    BreakIn = 3,
    OvertimeIn = 4,
    OvertimeOut = 5,
}
