namespace CyriLin.Core.Entities;

/// <summary>Sitio (geocerca) donde se permite marcar desde la app: un círculo.</summary>
public class Site
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double RadiusMeters { get; set; }
    public bool IsActive { get; set; }
    public ICollection<SiteAssignment> Assignments { get; set; } = new List<SiteAssignment>();
}
