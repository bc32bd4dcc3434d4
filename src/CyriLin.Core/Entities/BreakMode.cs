namespace CyriLin.Core.Entities;

/// <summary>
/// Cómo se contabiliza el tiempo de pausa del turno: con una hora fijada en el
/// turno, con la salida y el regreso realmente marcadas, ó ignorándola.
/// </summary>
public enum BreakMode
{
    /// <summary>No hay lógica de pausa: el tiempo cuenta como trabajado.</summary>
    None = 0,

    /// <summary>Hora de inicio y fin de la pausa fijadas en el turno.</summary>
    Fixed = 1,

    /// <summary>Se descuentan los tiempos entre las marcas de salida y regreso.</summary>
    Punched = 2,
}
