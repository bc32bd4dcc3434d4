namespace CyriLin.Core.Entities;

/// <summary>
/// Estado de revisión de un marcaje que llegó desde la app.
/// </summary>
public enum PushApproval
{
    /// <summary>Pendiente de revisión.</summary>
    Pending = 0,

    /// <summary>Se revisó y se aprobó.</summary>
    Approved = 1,

    /// <summary>Se revisó y se rechazó: el marcaje no computa.</summary>
    Rejected = 2,
}
