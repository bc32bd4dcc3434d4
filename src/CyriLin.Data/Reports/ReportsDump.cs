namespace CyriLin.Data.Reports;

/// <summary>One column of a report table: its heading goes on every page the table spans.</summary>
public sealed record ReportColumn(string Header, float Width, ColumnAlign Align = ColumnAlign.Left);

/// <summary>One data row; <see cref="Cells"/> is parallel to the table's <see cref="ReportTable.Columns"/>.</summary>
public sealed record ReportRow(IReadOnlyList<string> Cells, RowStyle Style = RowStyle.Normal);

/// <summary>
/// The format-agnostic shape of a report table: built once, read by the PDF
/// renderer and the XLSX renderer alike.
/// </summary>
public sealed record ReportTable(
    string Title,
    string Subtitle,
    IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<ReportRow> Rows,
    string Summary)
{
    /// <summary>The number of data rows, leaving out summary rows.</summary>
    public int DataRows => Rows.Count(r => r.Style is not (RowStyle.Subtotal or RowStyle.Total));
}
