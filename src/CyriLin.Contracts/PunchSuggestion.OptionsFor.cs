using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;

namespace CyriLin.Contracts;

public static partial class PunchSuggestion
{
    /// <summary>
    /// Marcas que el empleado puede elegir, en el orden del día: entrada y salida, más salida y
    /// regreso de almuerzo cuando el turno marca la pausa.
    /// </summary>
    public static IReadOnlyList<PunchState> OptionsFor(ShiftDayDto? shift) =>
        shift?.BreakMode == BreakMode.Punched
            ? [PunchState.CheckIn, PunchState.BreakOut, PunchState.BreakIn, PunchState.CheckOut]
            : [PunchState.CheckIn, PunchState.CheckOut];
}
