/*
 * Immutable report rows: each pairs a user's first and optional last punch on a date with punch
 * counts and minute totals.
 */
namespace CyriLin.Contracts;

using CyriLin.Core.Abstractions;

public sealed record FirstLastRowDto(
    string UserId,
    string Name,
    DateOnly Date,
    DateTime First,
    DateTime? Last,
    int Punches,
    int TotalMinutes,
    string Total,
    string Devices);

/// <summary>
/// Per-user aggregate across days, with Total kept as text beside the numeric TotalMinutes.
/// </summary>
public sealed record FirstLastTotalDto(
    string UserId,
    string Name,
    int Days,
    int Punches,
    int TotalMinutes,
    string Total,
    int SingleDays);
