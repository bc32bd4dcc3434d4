/*
 * Immutable daily summary record: counts for one Day plus recent punches, per-device and
 * absent-employee lists.
 */
using CyriLin.Core.Entities;

namespace CyriLin.Contracts;

public sealed record TodayDto(
    DateOnly Day,
    int ActiveEmployees,
    int Present,
    int PunchesToday,
    int AbsentCount,
    IReadOnlyList<RecentPunchDto> Recent,
    IReadOnlyList<DeviceTodayDto> Devices,
    IReadOnlyList<AbsentDto> Absent);
