namespace CyriLin.Core.Abstractions;

/// <summary>
/// One attendance record read from the device.
/// </summary>
public sealed record AttendancePunch(
    string UserId,
    DateTime Timestamp,
    VerifyMode VerifyMode,
    PunchState State,
    int WorkCode = 0,
    int RawVerifyCode = 0,
    int RawState = 0);
