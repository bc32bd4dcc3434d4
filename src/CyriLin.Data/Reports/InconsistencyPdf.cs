/*
 * Renders an inconsistency analysis either as a PDF through QuestPDF or as an Excel workbook
 * through ClosedXML. Build chooses the layout by report kind. Time cards get one page per
 * employee, drawn by TimeCard with a totals Footer. Every other kind gets a single page holding
 * the generic table from InconsistencyReports.Table. Setup draws the page header and footer that
 * all pages share, and Header turns "group|label" column titles into two heading rows. WriteXlsx
 * reuses the same table, writing title rows, a styled heading in row 5 and data from row 6, with
 * colours taken from the shared hex constants.
 */
using System.Globalization;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data.Attendance;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using L = CyriLin.Core.Localization.L;

namespace CyriLin.Data.Reports;

/// <summary>Representación PDF / Excel de los informes de inconsistencias.</summary>
public static class InconsistencyPdf
{
    private const string Blue = "#1F3B73";
    private const string Yellow = "#FFF59D";
    private const string Red = "#C62828";
    private const string Grey = "#8A8A8A";
    private const string Band = "#E8EDF5";
    private const string TotalFill = "#CBD5E1";
    /// <summary>
    /// Static flag shared by all callers, so the QuestPDF community license is assigned only on the
    /// first Build call.
    /// </summary>
    private static bool _licensed;

    /// <summary>
    /// Renders the document from Build straight into the caller's stream; the stream is not
    /// disposed here.
    /// </summary>
    public static void Write(Stream output, InconsistencyResult r, InconsistencyReportKind kind) =>
        Build(r, kind).GeneratePdf(output);

    /// <summary>Construye el documento (una página por trabajador en las tarjetas).</summary>
    public static IDocument Build(InconsistencyResult r, InconsistencyReportKind kind)
    {
        // QuestPDF needs a license type before it generates any document, so this runs before
        // Document.Create.
        if (!_licensed)
        {
            QuestPDF.Settings.License = LicenseType.Community;
            _licensed = true;
        }

        // Captured once so every page of one document shows the same issue time.
        var issued = DateTime.Now;
        return Document.Create(doc =>
        {
            if (kind == InconsistencyReportKind.TimeCard)
            {
                // With no employees, a single null placeholder still yields one page carrying the
                // "no data" message instead of an empty document; the cast to nullable is what
                // allows that null.
                var tarjetas = r.Employees.Count > 0 ? r.Employees.Cast<EmployeeAnalysis?>().ToList() : new() { null };
                foreach (var e in tarjetas)
                    doc.Page(page =>
                    {
                        Setup(page, r, kind, issued, legend: false);
                        page.Content().Element(c => { if (e is not null) TimeCard(c, r, e); else c.Text(L.T("Sin datos en el período.")); });
                    });
            }
            else
            {
                doc.Page(page =>
                {
                    Setup(page, r, kind, issued, legend: true);
                    // The table is built inside the content callback, so it is computed when
                    // QuestPDF composes the page.
                    page.Content().Element(c => GenericTable(c, InconsistencyReports.Table(r, kind)));
                });
            }
        });
    }

    private static void Setup(PageDescriptor page, InconsistencyResult r, InconsistencyReportKind kind, DateTime issued, bool legend)
    {
        page.Size(PageSizes.A4.Landscape());
        page.Margin(18);
        page.DefaultTextStyle(x => x.FontSize(7));
        page.Header().PaddingBottom(4).Row(row =>
        {
            // The logo cell is added only for non-empty image bytes, and the left padding below is
            // 8 only in that case, so the text sits flush left when there is no logo.
            if (r.Logo is { Length: > 0 })
                row.ConstantItem(60).Height(36).Image(r.Logo).FitArea();
            row.RelativeItem().PaddingLeft(r.Logo is { Length: > 0 } ? 8 : 0).Column(col =>
            {
                col.Item().Text(r.Company).FontSize(12).Bold().FontColor(Blue);
                if (!string.IsNullOrWhiteSpace(r.CompanySubtitle))
                    col.Item().Text(r.CompanySubtitle).FontSize(7.5f);
                col.Item().Text(InconsistencyReports.Title(kind) + " - " + r.Period).FontSize(10).Bold();
                if (legend) col.Item().Text(InconsistencyReports.Legend(r.Kinds)).FontSize(7).FontColor(Colors.Grey.Darken2);
            });
        });
        page.Footer().Row(row =>
        {
            row.RelativeItem().Text(L.F("Emitido: {0:dd/MM/yyyy HH:mm}", issued)).FontSize(6.5f).FontColor(Grey);
            row.ConstantItem(120).AlignRight().Text(x =>
            {
                x.DefaultTextStyle(s => s.FontSize(6.5f).FontColor(Grey));
                // Produces "Página X de Y" from QuestPDF's current-page and total-pages
                // placeholders.
                x.Span(L.T("Página") + " "); x.CurrentPageNumber(); x.Span(" " + L.T("de") + " "); x.TotalPages();
            });
        });
    }

    /// <summary>
    /// A title "A|b" belongs to group A with inner label b. For example, with Fecha, Entrada|Hora,
    /// Entrada|Marca and Salida|Hora, the first row is Fecha spanning two rows, Entrada spanning 2
    /// columns and Salida spanning 1, and the second row is Hora, Marca, Hora.
    /// </summary>
    private static void Header(TableDescriptor table, IReadOnlyList<ReportColumn> cols)
    {
        static IContainer HeadCell(IContainer c) => c.Background(Blue).Border(0.4f).BorderColor(Colors.White).Padding(1.5f).AlignCenter().AlignMiddle();

        // When no title contains '|', a single heading row is drawn and the method returns.
        bool grouped = cols.Any(c => c.Header.Contains('|'));
        table.Header(h =>
        {
            if (!grouped)
            {
                foreach (var c in cols) HeadCell(h.Cell()).Text(c.Header).FontSize(6.5f).Bold().FontColor(Colors.White);
                return;
            }

            // Groups have a top level row and a second
            // row with the inner labels; plain columns span both rows.
            for (int i = 0; i < cols.Count; )
            {
                var parts = cols[i].Header.Split('|');
                if (parts.Length == 1) { HeadCell(h.Cell().RowSpan(2)).Text(parts[0]).FontSize(6.5f).Bold().FontColor(Colors.White); i++; continue; }
                // k counts this column plus the following ones whose titles split into exactly two
                // parts with the same group name; the loop then jumps past all k.
                int k = 1;
                while (i + k < cols.Count)
                {
                    var x = cols[i + k].Header.Split('|');
                    if (x.Length != 2 || x[0] != parts[0]) break;
                    k++;
                }
                HeadCell(h.Cell().ColumnSpan((uint)k)).Text(parts[0]).FontSize(6.5f).Bold().FontColor(Colors.White);
                i += k;
            }
            // The second row fills only the cells under group spans, in column order, because
            // plain columns already cover both rows through RowSpan(2).
            foreach (var c in cols.Where(c => c.Header.Contains('|')))
                HeadCell(h.Cell()).Text(c.Header.Split('|')[1]).FontSize(6).Bold().FontColor(Colors.White);
        });
    }

    /// <summary>
    /// Draws a 7-point checkbox that shows "X" when on; grey marks a cell that has no value rather
    /// than a false one.
    /// </summary>
    private static void Box(IContainer c, bool on, bool grey) =>
        c.Width(7).Height(7).Border(0.6f).BorderColor(Colors.Grey.Darken1).Background(grey ? Colors.Grey.Lighten2 : Colors.White)
            .AlignCenter().AlignMiddle().Text(on ? "X" : "").FontSize(5.5f).Bold();

    /// <summary>
    /// Each day row, and each extra-item row, emits 29 cells in a fixed order: 13 day cells, then
    /// two 8-cell issue blocks for entry and exit. That count must match the columns from
    /// TimeCardTable or the rows wrap out of alignment.
    /// </summary>
    private static void TimeCard(IContainer c, InconsistencyResult r, EmployeeAnalysis e)
    {
        // columns are independent of the employee: hoisted here
        var cols = InconsistencyReports.TimeCardTable(r with { Employees = Array.Empty<EmployeeAnalysis>() }).Columns;
        // Captured by Punch and reassigned for each day before any Punch call, so PunchTime
        // formats times relative to the row's own date.
        DateOnly today = default;
        string? Punch(DateTime? t) => InconsistencyReports.PunchTime(t, today);
        c.Column(col =>
        {
            col.Item().Table(table =>
            {
                IContainer DataCell(string? fill = null)
                {
                    var cell = table.Cell().BorderBottom(0.3f).BorderColor(Colors.Grey.Lighten2);
                    if (fill is not null) cell = cell.Background(fill);
                    return cell.PaddingVertical(1.2f).PaddingHorizontal(1.5f).AlignMiddle();
                }

                void IssueCells(Inconsistency? i)
                {
                    // A missing issue still writes 8 cells, 7 blanks and an empty box, so the
                    // following cells keep their columns.
                    if (i is null) { for (int z = 0; z < 7; z++) DataCell(null).Text(""); DataCell(null).AlignCenter().Element(x => Box(x, false, false)); return; }
                    // Pending issues show their code and unauthorized hours in red; resolved ones
                    // stay black.
                    string color = i.IsPending ? Red : "#000000";
                    DataCell(null).AlignCenter().Text(i.Code).FontColor(color).Bold();
                    DataCell(null).AlignRight().Text(InconsistencyReports.HH(i.Minutes));
                    DataCell(null).AlignRight().Text(InconsistencyReports.HB(i.UnauthorizedDay)).FontColor(color);
                    DataCell(null).AlignRight().Text(InconsistencyReports.HB(i.UnauthorizedNight)).FontColor(color);
                    DataCell(null).AlignRight().Text(InconsistencyReports.HB(i.AuthorizedDay));
                    DataCell(null).AlignRight().Text(InconsistencyReports.HB(i.AuthorizedNight));
                    DataCell(null).Text(i.ReasonCode ?? "");
                    DataCell(null).AlignCenter().Element(x => Box(x, i.Unpaid, false));
                }

                table.ColumnsDefinition(cd => { foreach (var x in cols) cd.RelativeColumn(x.Width); });
                Header(table, cols);
                table.Cell().ColumnSpan((uint)cols.Count).BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(3).Text(x =>
                {
                    x.Span(e.PaddedCode + "          ").Bold();
                    x.Span(e.Name).Bold();
                    if (!string.IsNullOrEmpty(e.Department)) x.Span($"   ({e.Department})").FontColor(Grey);
                });
                foreach (var day in e.Days)
                {
                    today = day.Day.Date;
                    // Only items whose type is among the selected kinds are shown. The first 'E'
                    // item fills the entry block and the first 'S' item fills the exit block; the
                    // rest get extra rows below.
                    var own = day.Items.Where(i => r.Kinds.Has(i.Type)).ToList();
                    var entry = own.FirstOrDefault(i => i.Movement == 'E');
                    var exit = own.FirstOrDefault(i => i.Movement == 'S');
                    bool sunday = today.DayOfWeek == DayOfWeek.Sunday;
                    var label = DataCell(null).Text(InconsistencyReports.DayLabel(today)).FontColor(sunday ? Red : Grey);
                    if (sunday) label.Bold();
                    DataCell(null).Text(today.ToString("dd/MM/yy", CultureInfo.InvariantCulture));
                    // Agenda "FE" is drawn in red.
                    DataCell(null).AlignCenter().Text(InconsistencyReports.Agenda(day.Day.Agenda)).FontColor(day.Day.Agenda == "FE" ? Red : "#000000");
                    DataCell(null).Text(day.Day.ShiftCode is null ? "" : "G " + day.Day.ShiftCode);
                    DataCell(null).AlignCenter().Text(InconsistencyReports.ShiftTime(day.Day.ScheduledStart)).FontColor(Grey);
                    DataCell(null).AlignCenter().Text(InconsistencyReports.ShiftTime(day.Day.ScheduledEnd)).FontColor(Grey);
                    DataCell(null).AlignCenter().Text(L.T("ENT-SAL")).FontSize(6.5f);
                    // A flagged entry punch gets a yellow cell with red bold text.
                    if (day.InHighlight) DataCell(Yellow).AlignCenter().Text(Punch(day.Day.In)).FontColor(Red).Bold();
                    else DataCell(null).AlignCenter().Text(Punch(day.Day.In));
                    // entry without exit: the scheduled end is shown in grey italics
                    if (day.Day.Out is null && day.Day.In is not null && day.Day.ScheduledEnd is DateTime plannedEnd)
                        DataCell(null).AlignCenter().Text(Punch(plannedEnd)).FontColor(Grey).Italic();
                    else if (day.OutHighlight)
                        DataCell(Yellow).AlignCenter().Text(Punch(day.Day.Out)).FontColor(Red).Bold();
                    else
                        DataCell(null).AlignCenter().Text(Punch(day.Day.Out));
                    DataCell(null).AlignCenter().Text(day.Day.Methods).FontSize(5.5f);
                    DataCell(null).AlignRight().Text(InconsistencyReports.HB(day.DayWorked));
                    DataCell(null).AlignRight().Text(InconsistencyReports.HB(day.NightWorked));
                    DataCell(null).AlignCenter().Element(x => Box(x, day.Extended, false));
                    IssueCells(entry); IssueCells(exit);
                    // Extra items are placed under the ENT-SAL column (movement) and the
                    // entry-time column (time), with their issue in the entry block. The cell
                    // counts are 6+1+1+5, then 8, then 8 blanks, which keeps the 29-cell row.
                    foreach (var i in own.Where(i => i != entry && i != exit))
                    {
                        for (int z = 0; z < 6; z++) DataCell(null).Text("");
                        DataCell(null).AlignCenter().Text(InconsistencyReports.Movement(i)).FontSize(6.5f);
                        DataCell(null).AlignCenter().Text(Punch(i.At));
                        for (int z = 0; z < 5; z++) DataCell(null).Text("");
                        IssueCells(i);
                        for (int z = 0; z < 8; z++) DataCell(null).Text("");
                    }
                }
            });
            col.Item().PaddingTop(4).Element(x => Footer(x, e.Totals));
        });
    }

    /// <summary>
    /// Two total lines of six label/value groups each. Each label takes 1.25 relative units and its
    /// values 0.9 units, shared equally by one or two bordered boxes (count/minutes or day/night).
    /// </summary>
    private static void Footer(IContainer c, InconsistencyTotals t) =>
        c.BorderTop(1).BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(3).Column(col =>
        {
            static string Hm(int m) => InconsistencyReports.HH(m);
            void TotalsLine((string, string[])[] parts) =>
                col.Item().PaddingVertical(1.5f).Row(row =>
                {
                    foreach (var (l, values) in parts)
                    {
                        row.RelativeItem(1.25f).AlignRight().AlignMiddle().PaddingRight(3).Text(l).FontSize(7);
                        row.RelativeItem(0.9f).Row(boxes => { foreach (string v in values) boxes.RelativeItem().Border(0.6f).BorderColor(Colors.Grey.Darken2).PaddingHorizontal(2).AlignRight().Text(v).FontSize(7); });
                    }
                });
            TotalsLine(new[] { (L.T("ENT-Tardes (ET):"), new[] { Hm(t.LateMinutes) }), (L.T("Incompletas (IN):"), new[] { t.IncompleteCount.ToString(CultureInfo.InvariantCulture) }),
                       (L.T("Ausencias (AU):"), new[] { t.AbsenceCount.ToString(CultureInfo.InvariantCulture), Hm(t.AbsenceMinutes) }),
                       (L.T("Extras (EX):"), new[] { Hm(t.ExtraDay), Hm(t.ExtraNight) }), (L.T("Descanso (DE):"), new[] { Hm(t.RestDay), Hm(t.RestNight) }), (L.T("Diurnas:"), new[] { Hm(t.WorkedDay) }) });
            TotalsLine(new[] { (L.T("SAL-Antes (SA):"), new[] { Hm(t.EarlyMinutes) }), (L.T("Pausas (PA):"), new[] { Hm(t.PauseMinutes) }), (L.T("Sobretiempo (ST):"), new[] { Hm(t.OvertimeDay), Hm(t.OvertimeNight) }),
                       (L.T("Pausas F.Jrn. (PAFJ):"), new[] { Hm(t.PauseOutsideMinutes) }), (L.T("Feriado (FE):"), new[] { Hm(t.HolidayDay), Hm(t.HolidayNight) }), (L.T("Nocturnas:"), new[] { Hm(t.WorkedNight) }) });
        });

    /// <summary>
    /// Row handling by shape: a single-cell row is a full-width note indented 20 points; a subtotal
    /// carrying only a label becomes a ruled group line; a total row is filled and bold.
    /// </summary>
    private static void GenericTable(IContainer c, ReportTable t) => c.Table(table =>
    {
        table.ColumnsDefinition(cd => { foreach (var x in t.Columns) cd.RelativeColumn(x.Width); });
        Header(table, t.Columns);
        foreach (var row in t.Rows)
        {
            if (row.Cells.Count == 1)
            {
                table.Cell().ColumnSpan((uint)t.Columns.Count).PaddingVertical(1.5f).PaddingHorizontal(20).Text(row.Cells[0]).FontSize(7.5f);
                continue;
            }
            // subtotal rows carrying only a label are drawn as a ruled group line
            if (row.Style == RowStyle.Subtotal && row.Cells.Skip(2).All(string.IsNullOrEmpty))
            {
                table.Cell().ColumnSpan((uint)t.Columns.Count).BorderTop(1).BorderBottom(0.6f).BorderColor(Colors.Black)
                    .PaddingVertical(2.5f).Text(x => { x.Span(row.Cells[0] + "          ").Bold(); x.Span(row.Cells.Count > 1 ? row.Cells[1] : "").Bold(); });
                continue;
            }
            bool tot = row.Style == RowStyle.Total;
            for (int i = 0; i < t.Columns.Count; i++) Cell(table, t, row, i, tot ? TotalFill : null, tot);
        }
    });

    /// <summary>
    /// Rows shorter than the column list get blank cells for the missing positions.
    /// </summary>
    private static void Cell(TableDescriptor table, ReportTable t, ReportRow row, int i, string? fill, bool bold)
    {
        var c = table.Cell().BorderBottom(0.3f).BorderColor(Colors.Grey.Lighten2);
        if (fill is not null) c = c.Background(fill);
        string v = i < row.Cells.Count ? row.Cells[i] : "";
        // "Sin Goce" is rendered as a small checkbox box instead of X/□ text
        string head = t.Columns[i].Header;
        var content = c.PaddingVertical(1.2f).PaddingHorizontal(2).AlignMiddle();
        // In the "Sin Goce" column, "X" draws a ticked box, "□" a grey empty box, and any other
        // value a white empty box. Total rows (bold) show the plain text instead.
        if (head == L.T("Sin Goce") && !bold)
        {
            content.AlignCenter().Element(x => Box(x, v == "X", v == "□"));
            return;
        }
        var txt = t.Columns[i].Align switch
        {
            ColumnAlign.Center => content.AlignCenter().Text(v),
            ColumnAlign.Right => content.AlignRight().Text(v),
            _ => content.Text(v)
        };
        if (bold) txt.Bold();
        // Sunday drawn in red in the date column
        if (i == 0 && head == L.T("Fecha") && v.Length > 2 && v.StartsWith(L.T("Do"), StringComparison.Ordinal)) txt.FontColor(Red).Bold();
    }

    /// <summary>Excel con estilo del informe (título, totales y detalle resaltado).</summary>
    public static void WriteXlsx(Stream output, InconsistencyResult r, InconsistencyReportKind kind)
    {
        // The workbook always uses the generic table, even for the time-card kind, rather than the
        // per-employee page layout.
        var t = InconsistencyReports.Table(r, kind);
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.Worksheets.Add(kind switch { InconsistencyReportKind.TimeCard => "Tarjeta", InconsistencyReportKind.Totals => "Totales", _ => "Detalle" });
        ws.Cell(1, 1).Value = r.Company; ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(2, 1).Value = t.Title; ws.Cell(2, 1).Style.Font.Bold = true;
        ws.Cell(3, 1).Value = t.Summary;

        // Headings go in row 5 with '|' replaced by a space, e.g. "Entrada|Hora" becomes "Entrada
        // Hora", so there is a single heading row.
        for (int i = 0; i < t.Columns.Count; i++)
        {
            var c = ws.Cell(5, i + 1);
            c.Value = t.Columns[i].Header.Replace("|", " ");
            c.Style.Font.Bold = true; c.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
            c.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml(Blue);
            c.Style.Alignment.WrapText = true;
        }

        int row = 6;
        foreach (var r2 in t.Rows)
        {
            // Cells beyond the column count are dropped, and "□" is written as empty since Excel
            // has no checkbox rendering here.
            for (int i = 0; i < t.Columns.Count && i < r2.Cells.Count; i++) ws.Cell(row, i + 1).SetValue(r2.Cells[i] == "□" ? "" : r2.Cells[i]);
            var rng = ws.Range(row, 1, row, t.Columns.Count);
            switch (r2.Style)
            {
                case RowStyle.Warning:
                    rng.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml(Yellow);
                    rng.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml(Red);
                    break;
                case RowStyle.Subtotal:
                    rng.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml(Band);
                    rng.Style.Font.Bold = true;
                    break;
                case RowStyle.Total:
                    rng.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml(TotalFill);
                    rng.Style.Font.Bold = true;
                    break;
            }
            row++;
        }

        // Column widths derive from the PDF relative widths: 44 gives 8, and 22 gives 4, which is
        // raised to the minimum of 6.
        for (int i = 0; i < t.Columns.Count; i++) ws.Column(i + 1).Width = Math.Max(6, t.Columns[i].Width / 5.5);
        ws.Row(5).Height = 30;
        // Freezing five rows keeps the title and heading rows visible; SetRowsToRepeatAtTop below
        // repeats only row 5 on printed pages.
        ws.SheetView.FreezeRows(5);
        // After the loop row is the first empty row, so row + 1 leaves one blank row before the
        // issue stamp.
        ws.Cell(row + 1, 1).Value = L.F("Emitido: {0:dd/MM/yyyy HH:mm}", DateTime.Now);
        ws.PageSetup.PageOrientation = ClosedXML.Excel.XLPageOrientation.Landscape;
        ws.PageSetup.PaperSize = ClosedXML.Excel.XLPaperSize.A4Paper;
        // Fits the sheet to one page wide with no limit on page height.
        ws.PageSetup.FitToPages(1, 0);
        ws.PageSetup.SetRowsToRepeatAtTop(5, 5);
        wb.SaveAs(output);
    }
}
