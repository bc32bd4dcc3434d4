/*
 * Holds one queued command for a device plus its delivery and result fields, which stay null until
 * set.
 */
namespace CyriLin.Core.Entities;

/// <summary>Orden en cola para un reloj PUSH.</summary>
public class PushCommand
{
    public long Id { get; set; }
    /// <summary>
    /// Deleting the device cascades to its commands.
    /// </summary>
    public int DeviceId { get; set; }
    public string Command { get; set; } = "";
    public string? Description { get; set; }
    public PushCommandStatus Status { get; set; }
    public DateTime? SentUtc { get; set; }
    public int Attempts { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public int? ReturnCode { get; set; }
    public string? Result { get; set; }
}
