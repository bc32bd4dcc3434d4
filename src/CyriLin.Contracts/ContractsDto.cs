using System;
using System.Collections.Generic;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;

namespace CyriLin.Contracts;

// DTOs that aren't in Me/Hr so the cross-feature surfaces and MyDayResponse can share them.

public sealed record ShiftDayDto(
    DateOnly Date,
    string Shift,
    DateTime? Start,                    // scheduled start
    DateTime? End,                      // scheduled end
    BreakMode BreakMode,
    int BreakMinutes,
    DateTime? LunchStart,
    bool IsRestDay,
    string? Holiday)
{
    /// <summary>
    /// Derived rather than stored, so it always follows BreakMinutes, and it is null whenever
    /// LunchStart is null. For example, LunchStart 12:00 with BreakMinutes 60 gives 13:00, and
    /// BreakMinutes 0 gives an end equal to the start.
    /// </summary>
    public DateTime? LunchEnd => LunchStart?.AddMinutes(BreakMinutes);
}

/// <summary>
/// Pending defaults to false, so callers that leave it out build a non-pending punch.
/// </summary>
public sealed record DayPunchDto(DateTime Time, PunchState State, string Device, bool Pending = false);

public sealed record MyDayResponse(
    ShiftDayDto Shift,
    IReadOnlyList<DayPunchDto> Punches,
    PunchState Suggested,
    IReadOnlyList<PunchState> Options,
    DateTime ServerNow);

/// <summary>
/// A single computed tag attached to a day, with an optional minute count. Used on
/// <see cref="DayStatusDto"/> to tell a row — and, on the calendar, a day card — what happened.
/// </summary>
public sealed record DayTagDto(string Kind, int Minutes = 0);

/// <summary>
/// One shift day as Portal sees it on the calendar: the computed DTR state for that date —
/// clock In/Out, worked minutes, and the tags attached to the day.
/// </summary>
public sealed record DayStatusDto(
    DateOnly Date,
    string Shift,
    DateTime? In,
    DateTime? Out,
    int WorkedMinutes,
    IReadOnlyList<DayTagDto> Tags);
