namespace CyriLin.Core.Entities;

/// <summary>Datos de la empresa para los encabezados de los reportes (una sola fila, Id 1).</summary>
public class CompanySettings
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Subtitle { get; set; }
    public byte[]? Logo { get; set; }
}
