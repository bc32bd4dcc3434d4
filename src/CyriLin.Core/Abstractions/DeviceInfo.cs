namespace CyriLin.Core.Abstractions;

/// <summary>Identifying values and inventory counts read from a connected device.</summary>
public sealed record DeviceInfo(
    string? SerialNumber,
    string? Model,
    string? Firmware,
    string? Platform,
    DateTime? DeviceTime,
    int? UserCount,
    int? FingerprintCount,
    int? FaceCount,
    int? AttendanceCount)
{
    /// <summary>
    /// Set through an object initializer; it is not a constructor parameter, so Deconstruct omits
    /// it.
    /// </summary>
    public int? AttendanceCapacity { get; init; }
}
