namespace CyriLin.Core.Entities;

/// <summary>Ubicación con que se hizo un marcaje desde la app.</summary>
public class PunchEvidence
{
    public long AttendanceLogId { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? AccuracyMeters { get; set; }
    public int? SiteId { get; set; }
}
