namespace CyriLin.Core.Entities;

/// <summary>
/// Usuario presente en un reloj: el empleado y su número interno en ese reloj.
/// </summary>
public class DeviceUser
{
    public int DeviceId { get; set; }
    public Device Device { get; set; } = null!;
    public string UserId { get; set; } = "";
    public Employee Employee { get; set; } = null!;
    public int Uid { get; set; }
    public DateTime? LastSeenUtc { get; set; }
}
