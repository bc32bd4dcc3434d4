/*
 * Holds one named date from the Holidays table.
 */
namespace CyriLin.Core.Entities;

/// <summary>Día feriado.</summary>
public class Holiday
{
    public int Id { get; set; }
    public DateOnly Date { get; set; }
    public string Name { get; set; } = "";
}
