using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;

namespace CyriLin.Contracts;

/// <summary>Helpers puros sobre historiales de marcas (sin red).</summary>
public static class PunchLabels
{
    /// <summary>
    /// Deriva las etiquetas faltantes: la última será Salida, la primera Entrada; con
    /// horario partido, la segunda es almuerzo y la tercera regreso (si hay al menos cuatro).
    /// Las etiquetas conocidas se respetan siempre.
    /// </summary>
    public static IReadOnlyList<PunchState> Infer(IReadOnlyList<PunchState> states, BreakMode? breakMode)
    {
        var n = states.Count;
        var result = new PunchState[n];
        // Only the punched break mode labels lunch and return.
        var punchedBreak = breakMode == BreakMode.Punched;
        for (var i = 0; i < n; i++)
        {
            if (states[i] != PunchState.Unknown)
            {
                result[i] = states[i];
                continue;
            }

            // First and last take precedence, so with three punches index 2 is Out and EndBreak
            // needs at least four. Middle punches past index 2 stay Unknown.
            result[i] = i == 0
                ? PunchState.CheckIn
                : i == n - 1
                    ? PunchState.CheckOut
                    : punchedBreak && i == 1
                        ? PunchState.BreakOut
                        : punchedBreak && i == 2 && n >= 4
                            ? PunchState.BreakIn
                            : PunchState.Unknown;
        }

        return result;
    }
}
