/*
 * Holds a position and its employees; the collection starts as an empty list, not null.
 */
namespace CyriLin.Core.Entities;

/// <summary>Cargo.</summary>
public class Position
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public ICollection<Employee> Employees { get; set; } = new List<Employee>();
}
