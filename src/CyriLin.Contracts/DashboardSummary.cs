using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;

namespace CyriLin.Contracts;

// Snapshots for the device monitor and the dashboard.

/// <summary>
/// One device's current state for the monitor / dashboard: identity, liveness (last connection attempt), last
/// sync, and today's punch count. <paramref name="Online"/> is the last connection attempt's outcome —
/// <see langword="null"/> until the first attempt — paired with <see cref="LastSeenUtc"/>.
/// </summary>
public sealed record DeviceStatusDto(
    int Id,
    string Name,
    string Location,
    string Host,
    int Port,
    CyriLin.Core.Entities.DeviceProtocol Protocol,
    bool IsActive,
    string SerialNumber,
    string Model,
    DateTime? LastSyncUtc,
    DateTime? LastSeenUtc,
    bool? Online,
    int PunchesToday);

/// <summary>One punch in a recency feed (the dashboard's recent-punches panel): time, who, which device, how verified.</summary>
public sealed record RecentPunchDto(System.DateTime Timestamp, string UserId, string? Name, string Device, CyriLin.Core.Abstractions.VerifyMode Verify);

/// <summary>
/// Per-device today counts for the breakdown panel: punches reported by each reader and unique people they read,
/// with the reader's last sync, whether it pushes, and when it was last seen.
/// </summary>
public sealed record DeviceTodayDto(
    int DeviceId,
    string Name,
    int Punches,
    int People,
    System.DateTime? LastSyncUtc,
    bool IsPush,
    System.DateTime? LastSeenUtc);

/// <summary>The not-yet-punched overlay: a user rostered for <em>today</em> with no punch yet.</summary>
public sealed record AbsentDto(string UserId, string? Name);
