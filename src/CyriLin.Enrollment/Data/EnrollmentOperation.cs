/*
 * Records one enrollment action and its outcome. Actor is set to CurrentActor.UserName when the
 * object is constructed.
 */
using CyriLin.Core.Entities;

namespace CyriLin.Enrollment.Data;

public class EnrollmentOperation
{
    public long Id { get; set; }
    public DateTime TimestampUtc { get; set; }

    public string Action { get; set; } = "";

    public int? DeviceId { get; set; }
    public string? UserId { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Actor { get; set; } = CurrentActor.UserName;
}
