/*
 * Holds a named group whose members are join rows, starting as an empty list.
 */
namespace CyriLin.Core.Entities;

/// <summary>Grupo de relojes.</summary>
public class DeviceGroup
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public ICollection<DeviceGroupMember> Members { get; set; } = new List<DeviceGroupMember>();
}
