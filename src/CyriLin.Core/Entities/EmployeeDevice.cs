namespace CyriLin.Core.Entities;

/// <summary>Reloj o grupo de relojes al que se envía un empleado.</summary>
public class EmployeeDevice
{
    public int Id { get; set; }
    public string EmployeeId { get; set; } = "";
    public int? DeviceId { get; set; }
    public Device? Device { get; set; }
    public int? GroupId { get; set; }
    public DeviceGroup? Group { get; set; }
}
