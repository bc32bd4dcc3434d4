namespace CyriLin.Core.Entities;

/// <summary>
/// Autorización de una inconsistencia de un empleado, en un día o de <see cref="Date"/> a
/// <see cref="To"/>.
/// </summary>
public class InconsistencyAuthorization
{
    public int Id { get; set; }
    public string EmployeeId { get; set; } = "";
    public DateOnly Date { get; set; }
    public DateOnly? To { get; set; }
    public InconsistencyType Type { get; set; }
    /// <summary>Minutos autorizados; null autoriza todos.</summary>
    public int? Minutes { get; set; }
    public int ReasonId { get; set; }
    public bool Unpaid { get; set; }
    public string? Notes { get; set; }
    public string? CreatedBy { get; set; }

    public bool Covers(DateOnly d) => Date <= d && d <= (To ?? Date);
}
