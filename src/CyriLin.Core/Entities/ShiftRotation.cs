namespace CyriLin.Core.Entities;

/// <summary>
/// Rotación de turnos: una secuencia de casillas que se repite desde <see cref="StartDate"/>.
/// </summary>
public class ShiftRotation
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public RotationUnit Unit { get; set; }
    public DateOnly StartDate { get; set; }
    public bool IsActive { get; set; }
    public ICollection<RotationSlot> Slots { get; set; } = new List<RotationSlot>();
}
