using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;

namespace CyriLin.Contracts;

/// <summary>
/// Lógica determinista que decide qué toca marcar ahora, a partir de
/// las marcas del día + el horario. Sin red.
/// </summary>
public static partial class PunchSuggestion
{
    /// <summary>
    /// Sugerencia de la siguiente marca. Con solo entrada/salida disponibles se alterna
    /// según la cantidad de marcas del día.
    /// </summary>
    public static PunchState Suggest(ShiftDayDto? shift, IReadOnlyList<PunchState> today, DateTime now)
    {
        var options = OptionsFor(shift);
        if (today.Count == 0)
        {
            return PunchState.CheckIn;
        }

        var last = today[^1];
        if (options.Count == 2)
        {
            // With two options, parity decides: an odd count means the last punch opened a pair,
            // so 3 punches suggest Out and 4 suggest In.
            return today.Count % 2 != 0 ? PunchState.CheckOut : PunchState.CheckIn;
        }

        // An In at or after the scheduled lunch end skips lunch and suggests Out; with no LunchEnd
        // it suggests Lunch.
        static bool PastLunch(ShiftDayDto? s, DateTime n) => s?.LunchEnd is { } le && n >= le;

        return last switch
        {
            PunchState.CheckIn => PastLunch(shift, now) ? PunchState.CheckOut : PunchState.BreakOut,
            PunchState.BreakOut => PunchState.BreakIn,
            PunchState.BreakIn => PunchState.CheckOut,
            PunchState.CheckOut => PunchState.CheckIn,
            _ => today.Count % 2 == 0 ? PunchState.CheckIn : PunchState.CheckOut,
        };
    }

    /// <summary>True si el estado elegido por el empleado difiere de la sugerencia.</summary>
    public static bool IsOutOfOrder(PunchState chosen, PunchState suggested) => chosen != suggested;
}
