namespace CyriLin.Core.Abstractions;

/// <summary>
/// Connection parameters for a biometric device.
/// </summary>
public sealed record DeviceConnectionOptions(
    string Host,
    int Port,
    int CommKey = 0,
    string? UserName = null,
    string? Password = null,
    TimeSpan? Timeout = null,
    string? SerialNumber = null,
    int DeviceId = 0);
