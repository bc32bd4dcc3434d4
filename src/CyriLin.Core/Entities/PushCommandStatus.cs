namespace CyriLin.Core.Entities;

/// <summary>
/// Estado de una orden enviada al dispositivo desde la app.
/// </summary>
public enum PushCommandStatus
{
    /// <summary>En cola: todavía no se entregó al dispositivo.</summary>
    Pending = 0,

    /// <summary>Se entregó al dispositivo.</summary>
    Sent = 1,

    /// <summary>Completada.</summary>
    Done = 2,

    /// <summary>Falló.</summary>
    Failed = 3,

    /// <summary>Se canceló.</summary>
    Cancelled = 4,
}
