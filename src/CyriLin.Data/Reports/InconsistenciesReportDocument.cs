/*
 * Immutable records carrying an inconsistencies report's data: a result holds the company header,
 * optional logo, date range, selected kinds and employee analyses, and each employee analysis
 * holds its per-day analyses and totals.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using CyriLin.Core.Entities;
using CyriLin.Data.Attendance;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Reports;

/// <summary>
/// An empty EmployeeId counts as numeric, because All is true on an empty sequence, so PaddedCode
/// becomes ten zeros.
/// </summary>
public sealed record EmployeeAnalysis(
    string EmployeeId,
    string Name,
    string Department,
    IReadOnlyList<DayAnalysis> Days,
    InconsistencyTotals Totals)
{
    /// <summary>Employee code shown on the PDF: numeric codes are left-padded to 10 characters, anything else printed as stored.</summary>
    public string PaddedCode =>
        EmployeeId.All(char.IsAsciiDigit) ? EmployeeId.PadLeft(10, '0') : EmployeeId;
}

public sealed record InconsistencyResult(
    string Company,
    string CompanySubtitle,
    byte[]? Logo,
    DateOnly From,
    DateOnly To,
    InconsistencyKinds Kinds,
    IReadOnlyList<EmployeeAnalysis> Employees)
{
    public string Period => L.F("({0:dd/MM/yyyy} AL {1:dd/MM/yyyy})", From, To);
}
