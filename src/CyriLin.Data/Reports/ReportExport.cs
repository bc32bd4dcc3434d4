/*
 * Writes a report table, made of a title, subtitle, summary, typed columns and styled rows, to
 * either an Excel workbook or a PDF document. Both outputs share the same header colour and the
 * same row-style-to-fill mapping, and both end with a "generated by … at …" line stamped with
 * local time. The Excel path fills cells directly into a single worksheet and saves to the stream.
 * The PDF path builds a layout object, then renders it to the stream.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using CyriLin.Core.Localization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CyriLin.Data.Reports;

/// <summary>
/// Exportación de un ReportTable a Excel o PDF.
/// </summary>
public static class ReportExport
{
    /// <summary>
    /// Starts false and is set the first time a PDF is built, so the license setting is assigned
    /// only once.
    /// </summary>
    private static bool _licensed;

    private static readonly string HeaderBlue = "#1F3B73";
    private static readonly string WarningFill = "#FFF3CD";
    private static readonly string ErrorFill = "#FDE2E1";
    private static readonly string SubtotalFill = "#E8EDF5";
    private static readonly string TotalFill = "#CBD5E1";

    /// <summary>
    /// Both exporters use this map. A null result means the row gets no background, which is the
    /// case for any style other than the four listed.
    /// </summary>
    private static string? Fill(RowStyle s) => s switch
    {
        RowStyle.Warning => WarningFill,
        RowStyle.Error => ErrorFill,
        RowStyle.Subtotal => SubtotalFill,
        RowStyle.Total => TotalFill,
        _ => null,
    };

    // ============================================================
    // Excel
    // ============================================================

    public static void WriteXlsx(Stream output, ReportTable t, string companyOrApp = "Dravonix Biométrico")
    {
        using var wb = new XLWorkbook();
        // Removes the characters that Excel refuses in sheet names. For example, "Ventas 1/2: Q1"
        // becomes "Ventas 12 Q1".
        var name = string.Concat(t.Title.Where(c => !"[]:*?/\\".Contains(c)));
        // Keeps at most 31 characters, because longer sheet names are rejected by Excel.
        var ws = wb.Worksheets.Add(name.Length > 31 ? name[..31] : name);

        ws.Cell(1, 1).Value = t.Title;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(2, 1).Value = t.Subtitle;
        ws.Cell(3, 1).Value = t.Summary;
        ws.Cell(3, 1).Style.Font.Italic = true;

        // Rows 1 to 3 hold the title block and row 4 stays blank. Headers go in row 5 and data
        // starts at row 6.
        const int headerRow = 5;
        for (var c = 0; c < t.Columns.Count; c++)
        {
            var cell = ws.Cell(headerRow, c + 1);
            cell.Value = t.Columns[c].Header;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderBlue);
            cell.Style.Alignment.WrapText = true;
            cell.Style.Alignment.Horizontal = Align(t.Columns[c].Align);
        }

        var r = headerRow + 1;
        foreach (var row in t.Rows)
        {
            // Stops at whichever runs out first, columns or cells. A short row leaves its trailing
            // cells empty, and extra cells are ignored.
            for (var c = 0; c < t.Columns.Count && c < row.Cells.Count; c++)
            {
                var cell = ws.Cell(r, c + 1);
                var value = row.Cells[c];
                // Lo alineado a la derecha suele ser un número: que Excel lo trate como tal.
                if (t.Columns[c].Align == ColumnAlign.Right && int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.CurrentCulture, out var n))
                    cell.SetValue(n);
                else
                    cell.SetValue(value);
                cell.Style.Alignment.Horizontal = Align(t.Columns[c].Align);
            }
            // The range spans every column, even when the row had fewer cells, so the fill and
            // bold cover the full width.
            var range = ws.Range(r, 1, r, t.Columns.Count);
            var fill = Fill(row.Style);
            if (fill != null) range.Style.Fill.BackgroundColor = XLColor.FromHtml(fill);
            if (row.Style is RowStyle.Subtotal or RowStyle.Total) range.Style.Font.Bold = true;
            r++;
        }

        for (var c = 0; c < t.Columns.Count; c++)
            ws.Column(c + 1).Width = Math.Max(8, t.Columns[c].Width / 6.5);
        ws.Row(headerRow).Height = 30;
        // Freezes rows 1 through 5, so the title block and the headers stay visible while
        // scrolling.
        ws.SheetView.FreezeRows(headerRow);
        // After the loop, r points one past the last data row, so r + 1 leaves a blank row before
        // the footer.
        ws.Cell(r + 1, 1).Value = L.F("Generado por {0} el {1:yyyy-MM-dd HH:mm}", companyOrApp, DateTime.Now);
        ws.Cell(r + 1, 1).Style.Font.FontColor = XLColor.Gray;

        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // Fits the sheet to one page wide, with no limit on the number of pages tall.
        ws.PageSetup.FitToPages(1, 0);
        ws.PageSetup.SetRowsToRepeatAtTop(headerRow, headerRow);
        wb.SaveAs(output);
    }

    private static XLAlignmentHorizontalValues Align(ColumnAlign a) => a switch
    {
        ColumnAlign.Center => XLAlignmentHorizontalValues.Center,
        ColumnAlign.Right => XLAlignmentHorizontalValues.Right,
        _ => XLAlignmentHorizontalValues.Left,
    };

    // ============================================================
    // PDF
    // ============================================================

    public static void WritePdf(Stream output, ReportTable t, string companyOrApp = "Dravonix Biométrico")
        => BuildPdf(t, companyOrApp).GeneratePdf(output);

    /// <summary>
    /// Returns the layout without rendering it; WritePdf passes the result to GeneratePdf. The
    /// timestamp is fixed here, when the layout is built.
    /// </summary>
    public static IDocument BuildPdf(ReportTable t, string companyOrApp = "Dravonix Biométrico")
    {
        if (!_licensed) { QuestPDF.Settings.License = LicenseType.Community; _licensed = true; }
        var generated = L.F("Generado por {0} el {1:yyyy-MM-dd HH:mm}", companyOrApp, DateTime.Now);
        // Uses 6.5 for more than 14 columns, 7.5 for 11 to 14 columns, and 8.5 otherwise. For
        // example, 12 columns give 7.5.
        var fontSize = t.Columns.Count > 14 ? 6.5f : t.Columns.Count > 10 ? 7.5f : 8.5f;

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.Letter.Landscape());
                page.Margin(24);
                page.DefaultTextStyle(x => x.FontSize(fontSize));

                page.Header().PaddingBottom(6).Column(col =>
                {
                    col.Item().Text(t.Title).FontSize(14).Bold().FontColor(HeaderBlue);
                    col.Item().Text(t.Subtitle).FontSize(8.5f);
                    col.Item().Text(t.Summary).FontSize(8.5f).Italic().FontColor(Colors.Grey.Darken2);
                });

                page.Content().Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        // Widths are proportional, so columns of width 100 and 50 share the page
                        // 2:1.
                        foreach (var col in t.Columns) c.RelativeColumn(col.Width);
                    });

                    // Encabezado que repite en cada página.
                    table.Header(h =>
                    {
                        foreach (var col in t.Columns)
                            AlignmentFrom(h.Cell().Background(HeaderBlue).Padding(3).AlignMiddle().Text(col.Header)
                                    .FontColor(Colors.White).Bold(), col.Align);
                    });

                    foreach (var row in t.Rows)
                    {
                        var fill = Fill(row.Style);
                        var emphasis = row.Style is RowStyle.Subtotal or RowStyle.Total;
                        // Goes over every column and pads missing cells with "". Because the table
                        // places cells in sequence, a short row would otherwise shift the cells of
                        // the next row into the wrong columns.
                        for (var c = 0; c < t.Columns.Count; c++)
                        {
                            var container = table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);
                            // The background is set before the padding, so the colour fills the
                            // whole cell and not just the text area.
                            if (fill != null) container = container.Background(fill);
                            var span = AlignmentFrom(container.PaddingVertical(2).PaddingHorizontal(3)
                                .Text(c < row.Cells.Count ? row.Cells[c] : ""), t.Columns[c].Align);
                            if (emphasis) span.Bold();
                        }
                    }
                });

                page.Footer().Row(r =>
                {
                    r.RelativeItem().Text(generated).FontSize(7).FontColor(Colors.Grey.Darken1);
                    r.ConstantItem(120).AlignRight().Text(x =>
                    {
                        x.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Darken1));
                        // The current page number and the total page count are filled in when the
                        // PDF is rendered.
                        x.Span(L.T("Página") + " "); x.CurrentPageNumber(); x.Span(" / "); x.TotalPages();
                    });
                });
            });
        });
    }

    /// <summary>
    /// Returns the descriptor, so callers can keep chaining calls, such as Bold for subtotal and
    /// total rows.
    /// </summary>
    private static TextBlockDescriptor AlignmentFrom(this TextBlockDescriptor d, ColumnAlign a) => a switch
    {
        ColumnAlign.Center => d.AlignCenter(),
        ColumnAlign.Right => d.AlignRight(),
        _ => d.AlignLeft(),
    };
}
