namespace CyriLin.Core.Entities;

/// <summary>Ubicación con que se hizo un marcaje desde la app.</summary>
public class PunchEvidence
{
    public long AttendanceLogId { get; set; }
    /// <summary>The punch this evidence belongs to; set on a new punch so both are saved together.</summary>
    public AttendanceLog? AttendanceLog { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? AccuracyMeters { get; set; }
    public int? SiteId { get; set; }
    /// <summary>Distance in metres to <see cref="SiteId"/>'s centre when the punch was made.</summary>
    public double? DistanceMeters { get; set; }
    public bool OutOfZone { get; set; }
    /// <summary>What the employee wrote for a punch outside the zone.</summary>
    public string? OutOfZoneReason { get; set; }
    /// <summary>Photo taken by the phone (JPEG or PNG, base64), as the app sent it.</summary>
    public string? PhotoBase64 { get; set; }
    /// <summary>Queued on the phone without connection and sent later.</summary>
    public bool CapturedOffline { get; set; }
    /// <summary>The phone's id for the punch; a resend with the same id is the same punch.</summary>
    public Guid? ClientId { get; set; }
    /// <summary>Why the punch is suspicious (at most 200 characters), or null.</summary>
    public string? Suspicion { get; set; }
}
