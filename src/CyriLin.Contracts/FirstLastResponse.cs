/*
 * Carries first-last rows for a date range along with their totals.
 */
namespace CyriLin.Contracts;

public sealed record FirstLastResponse(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<FirstLastRowDto> Rows,
    IReadOnlyList<FirstLastTotalDto> Totals);
