/*
 * Records for a first/last punch report: raw punches, per-date rows with first and last time,
 * punch count and total, per-employee totals, and a result pairing both lists. Text properties use
 * the invariant culture, so they don't change with the thread's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriLin.Data.Reports;

public sealed record PunchItem(string UserId, string Name, DateTime Timestamp, string Device, string Method = "");
public sealed record FirstLastRow(string UserId, string Name, DateOnly Date, DateTime First, DateTime? Last, int Punches, TimeSpan Total, string Devices, string Methods = "")
{
    /// <summary>
    /// A row with no Last counts as single.
    /// </summary>
    public bool IsSingle => Last == null;
    public string DateText => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public string FirstText => First.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    public string LastText => Last?.ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? "—";
    /// <summary>
    /// Uses the same helper as EmployeeTotal.TotalText, so both totals read alike.
    /// </summary>
    public string TotalText => FirstLastReport.Hours(Total);
}
public sealed record EmployeeTotal(string UserId, string Name, int Days, int Punches, TimeSpan Total, int SingleDays)
{
    public string TotalText => FirstLastReport.Hours(Total);
}
public sealed record FirstLastResult(IReadOnlyList<FirstLastRow> Rows, IReadOnlyList<EmployeeTotal> Totals);
