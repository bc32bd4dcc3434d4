/*
 * Defines a titled table report with columns, rows and a summary.
 */
namespace CyriLin.Contracts;

public sealed record ReportResponse(
    string Title,
    string Subtitle,
    IReadOnlyList<string> Columns,
    IReadOnlyList<ReportRowDto> Rows,
    string Summary);

/// <summary>
/// A row's style may be null.
/// </summary>
public sealed record ReportRowDto(
    IReadOnlyList<string> Cells,
    string? Style);
