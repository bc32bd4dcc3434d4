namespace CyriLin.Core.Entities;

/// <summary>
/// Qué hacer cuando un marcaje de app cae afuera de toda zona permitida.
/// </summary>
public enum GeofenceMode
{
    /// <summary>No se valida la ubicación.</summary>
    Off = 0,

    /// <summary>Se marca igual, pero queda señalado para revisión.</summary>
    Flag = 1,

    /// <summary>Rechaza el marcaje.</summary>
    Reject = 2,
}
