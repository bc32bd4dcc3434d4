/*
 * Holds one clock's connection settings and sync state as a mutable record mapped to the Devices
 * table; IsPush is derived from Protocol on each read.
 */
namespace CyriLin.Core.Entities;

/// <summary>
/// Reloj biométrico (TCP o PUSH), o el dispositivo virtual de la app ("api").
/// </summary>
public class Device
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Vendor { get; set; }
    public string DriverId { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public int CommKey { get; set; }
    public string? UserName { get; set; }
    public string? Password { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// Indexed but not unique, and capped at 64 characters in the model.
    /// </summary>
    public string? SerialNumber { get; set; }
    public string? Model { get; set; }
    public bool IsActive { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    public DeviceProtocol Protocol { get; set; }
    public PushApproval PushStatus { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    /// <summary>
    /// Capped at 2000 characters in the model; SQLite itself does not enforce the limit.
    /// </summary>
    public string? PushInfo { get; set; }
    public string? PushOptions { get; set; }
    public string? AttLogStamp { get; set; }
    public string? OperLogStamp { get; set; }

    /// <summary>Computed from <see cref="Protocol"/>, not stored.</summary>
    public bool IsPush => Protocol == DeviceProtocol.Push;
}
