namespace CyriLin.Core.Entities;

/// <summary>Licencia compartida por todos los equipos que usan la base (una sola fila, Id 1).</summary>
public class LicenseRecord
{
    public int Id { get; set; }
    public string? Token { get; set; }
    public bool IsTrial { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime? HighWaterMarkUtc { get; set; }
}
