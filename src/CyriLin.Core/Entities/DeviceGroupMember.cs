namespace CyriLin.Core.Entities;

/// <summary>Reloj que pertenece a un grupo.</summary>
public class DeviceGroupMember
{
    public int GroupId { get; set; }
    public int DeviceId { get; set; }
}
