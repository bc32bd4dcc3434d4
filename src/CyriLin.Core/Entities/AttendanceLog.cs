using CyriLin.Core.Abstractions;

namespace CyriLin.Core.Entities;

/// <summary>
/// Marcaje descargado de un reloj o registrado desde la app. <see cref="UserId"/> es el código
/// marcado, aunque no exista el empleado.
/// </summary>
public class AttendanceLog
{
    public long Id { get; set; }
    public int DeviceId { get; set; }
    public Device? Device { get; set; }
    public string UserId { get; set; } = "";
    /// <summary>Hora local del reloj.</summary>
    public DateTime Timestamp { get; set; }
    public VerifyMode VerifyMode { get; set; }
    public int VerifyCode { get; set; }
    public PunchState State { get; set; }
    public int WorkCode { get; set; }
    public DateTime DownloadedUtc { get; set; }
}
