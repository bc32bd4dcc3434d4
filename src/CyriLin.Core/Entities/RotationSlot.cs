namespace CyriLin.Core.Entities;

/// <summary>
/// Casilla de una rotación: el turno de ese día o semana, o descanso (sin turno).
/// </summary>
public class RotationSlot
{
    public int Id { get; set; }
    public int Index { get; set; }
    public int? ShiftTemplateId { get; set; }
}
