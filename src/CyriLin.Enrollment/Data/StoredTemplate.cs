/*
 * Holds one biometric template. The model allows only one row for each combination of UserId,
 * Type, Index and Format, and links it to an Employee by UserId.
 */
using CyriLin.Core.Entities;
using CyriLin.Enrollment.Abstractions;

namespace CyriLin.Enrollment.Data;

public class StoredTemplate
{
    public long Id { get; set; }
    public string UserId { get; set; } = "";
    public BiometricType Type { get; set; }
    public int Index { get; set; }
    public string Format { get; set; } = "";
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public bool IsDuress { get; set; }
    public int? SourceDeviceId { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
