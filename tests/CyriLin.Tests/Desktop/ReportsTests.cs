/*
 * Tests the Reportes page through the shell's view models over a seeded fortnight starting at
 * Day1. SeedAsync gives each employee a Monday-to-Friday 08:00–17:00 shift with a 10-minute
 * tolerance and a fixed 60-minute break, plus two punches on each working day. The fortnight holds
 * ten working days, a weekend splitting two runs of five. Fortnight and Cell are helpers: the
 * first sets kind, period and reference date, the second reads a value by its localized column
 * header. The reports are checked on screen, as PDF pages rendered to images, in the PDF preview
 * window, and as XLSX and CSV exports.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using SkiaSharp;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data.Reports;
using CyriLin.Desktop.ViewModels;
using CyriLin.Desktop.Views;
using CyriLin.Tests.Data;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace CyriLin.Tests.Desktop;

/// <summary>The Reportes page: the gallery, Primero y último, the attendance reports and the inconsistency
/// reports, through the view models as the main window builds them, over the fortnight 2025-11-01..15.</summary>
[Collection("Desktop")]
public sealed class ReportsTests : DesktopTest
{
    /// <summary>
    /// Day1 falls on a Saturday, which is why the fortnight has exactly ten working days.
    /// </summary>
    private static readonly DateTime Day1 = new(2025, 11, 1);

    /// <summary>Employees 1001.. on an 08:00–17:00 shift Monday to Friday, punching 07:55 and 17:05 on each
    /// working day of the fortnight, but 1001 (Ana) comes at 08:30 on the 5th and not at all on the 12th.</summary>
    private async Task SeedAsync(int employees = 0)
    {
        await MigrateAsync();
        // Zero employees means an empty but migrated database, which the empty-period test relies
        // on.
        if (employees == 0) return;
        await using var ctx = await _db.CreateDbContextAsync();
        var device = TestDb.Entrada();
        var shift = new ShiftTemplate { Name = "Diurno", Start = new(8, 0), End = new(17, 0), LateToleranceMinutes = 10,
            BreakMode = BreakMode.Fixed, BreakMinutes = 60, Days = WorkDays.MondayToFriday };
        var dept = new Department { Name = "Operaciones", IsActive = true };
        ctx.AddRange(device, shift, dept);
        for (var i = 0; i < employees; i++)
            ctx.Employees.Add(new Employee { UserId = (1001 + i).ToString(), Name = i == 0 ? "Ana" : $"Empleado {i:00}", Department = dept });
        // Saving here assigns the device and shift keys, which the assignments and punches below
        // need.
        await ctx.SaveChangesAsync();
        for (var i = 0; i < employees; i++)
        {
            var id = (1001 + i).ToString();
            ctx.ScheduleAssignments.Add(new ScheduleAssignment { EmployeeId = id, ShiftTemplateId = shift.Id, From = new(2025, 1, 1) });
            // Days 1 to 15 inclusive; weekends are skipped, and so is Ana's absence.
            for (var d = Day1; d.Day <= 15; d = d.AddDays(1))
            {
                if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || (i == 0 && d.Day == 12)) continue;
                // Each working day gets an in punch and an out punch: 07:55 to 17:05, or 08:30 in
                // for Ana on day 5.
                foreach (var t in new[] { i == 0 && d.Day == 5 ? new TimeSpan(8, 30, 0) : new TimeSpan(7, 55, 0), new TimeSpan(17, 5, 0) })
                    ctx.AttendanceLogs.Add(new AttendanceLog { DeviceId = device.Id, UserId = id, Timestamp = d + t,
                        VerifyMode = VerifyMode.Fingerprint, VerifyCode = 1, State = PunchState.Unknown });
            }
        }
        await ctx.SaveChangesAsync();
    }

    private MainWindowViewModel Shell() => NewShell(Admin, licensed: false);

    private static void Fortnight(AttendanceReportsViewModel vm, AttendanceReportKind kind)
    {
        vm.Kind = ReportKindOption.All.Single(o => o.Kind == kind);
        vm.Period = PeriodOption.All.Single(p => p.Period == ReportPeriod.Fortnight);
        // The reference date is the tenth day, so the fortnight period covers days 1 to 15.
        vm.Reference = Day1.AddDays(9);
    }

    /// <summary>
    /// The column is found by its localized header; a missing header gives index -1, and the row
    /// lookup then throws.
    /// </summary>
    private static string Cell(ReportTable t, IReadOnlyList<string> row, string header) => row[t.Columns.ToList().FindIndex(c => c.Header == L.T(header))];

    [Fact]
    public Task EachGalleryCardOpensItsTabWithItsReport() => Session.Dispatch(() =>
    {
        var shell = Shell();
        foreach (var card in ReportCard.All)
        {
            shell.OpenReportCommand.Execute(card);
            Assert.Equal(card.Tab, shell.ReportsTab);
            if (card.AttendanceKind is { } a) Assert.Equal(a, shell.AttendanceReports.Kind.Kind);
            if (card.InconsistencyKind is { } i) Assert.Equal(i, shell.InconsistencyReports.Kind.Kind);
        }
        // The gallery must reach five different attendance report kinds; cards without an
        // attendance kind are skipped by OfType.
        Assert.Equal(5, ReportCard.All.Select(c => c.AttendanceKind).OfType<AttendanceReportKind>().Distinct().Count());
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task FirstAndLastFindsTheDaysAndExportsThemToXlsxAndCsv() => Session.Dispatch(async () =>
    {
        await SeedAsync(2);
        var vm = Shell().Reports;
        (vm.From, vm.To) = (Day1.AddDays(9), Day1.AddDays(11));   // 10th to 12th: Ana is missing on the 12th
        await vm.SearchAsync();
        Assert.Equal(5, vm.Rows.Count);
        Assert.True(vm.HasData);
        // The total is the span from first to last punch, 07:55 to 17:05, which is 9 hours 10
        // minutes, shown as 9:10.
        Assert.Equal(("1001", "07:55:00", "17:05:00", "9:10"), (vm.Rows[0].UserId, vm.Rows[0].FirstText, vm.Rows[0].LastText, vm.Rows[0].TotalText));
        // Days per employee: Ana 2, employee 1002 all 3.
        Assert.Equal(["2", "3"], vm.Totals.Select(t => t.Days.ToString()));

        var xlsx = new MemoryStream();
        await vm.ExportAsync(xlsx, excel: true);
        using (var wb = new XLWorkbook(new MemoryStream(xlsx.ToArray())))
            Assert.Equal(5, wb.Worksheet(1).CellsUsed(c => c.GetString() is "1001" or "1002").Count());
        var csv = new MemoryStream();
        await vm.ExportAsync(csv, excel: false);
        // The byte-order mark is trimmed and blank lines dropped, so only the header and the 5
        // data rows remain.
        var lines = Encoding.UTF8.GetString(csv.ToArray()).TrimStart('\uFEFF').Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(6, lines.Length);
        Assert.StartsWith("1001;Ana;2025-11-10;07:55:00;17:05:00;2;9:10;Entrada", lines[1]);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task PayrollOverAFortnightShowsTheLateDayAndTheAbsenceInTheirColumns() => Session.Dispatch(async () =>
    {
        await SeedAsync(2);
        var vm = Shell().AttendanceReports;
        Fortnight(vm, AttendanceReportKind.Payroll);
        await vm.GenerateAsync();

        var t = vm.Table!;
        var ana = vm.Rows.Single(r => r.Cells[0] == "1001");
        // Any absence or late arrival puts the whole row in the error style.
        Assert.Equal(RowStyle.Error, ana.Style);
        // Ana: 10 scheduled days, 9 worked, one absence and one late arrival of 30 minutes, since
        // 08:30 is past the 10-minute tolerance.
        Assert.Equal(("10", "9", "1", "1", "30"), (Cell(t, ana.Cells, "Días prog."), Cell(t, ana.Cells, "Días trab."),
            Cell(t, ana.Cells, "Faltas"), Cell(t, ana.Cells, "Tardanzas"), Cell(t, ana.Cells, "Min. tarde")));
        var other = vm.Rows.Single(r => r.Cells[0] == "1002");
        Assert.Equal(("0", "0", RowStyle.Normal), (Cell(t, other.Cells, "Faltas"), Cell(t, other.Cells, "Tardanzas"), other.Style));
        // 80:00 is ten days of 9 hours less the fixed 60-minute break, that is 8 hours a day.
        Assert.Equal("80:00", Cell(t, other.Cells, "Ordinarias"));
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task ALongReportGoesToSeveralPdfPagesWithTheHeaderOnEachToThePreviewAndToTheWorkbook() => Session.Dispatch(async () =>
    {
        await SeedAsync(12);
        var vm = Shell().AttendanceReports;
        Fortnight(vm, AttendanceReportKind.Daily);
        await vm.GenerateAsync();
        // The daily report has one row per employee per working day: 12 × 10 = 120.
        Assert.Equal(12 * 10, vm.Rows.Count);

        // A low DPI keeps rendering fast; any report longer than one page is enough for the check.
        var pages = vm.BuildPdf()!.GenerateImages(new ImageGenerationSettings { RasterDpi = 40 }).ToList();
        Assert.True(pages.Count > 1);
        var blue = SKColor.Parse("#1F3B73");
        foreach (var png in pages)
        {
            // The table's header band (blue across the table) on every page, as in the stand-in's own test.
            using var page = SKBitmap.Decode(png);
            // Every page must have an image row in which more than half the pixels are exactly the
            // header blue, which proves the header repeats on each page.
            Assert.Contains(Enumerable.Range(0, page.Height), y => Enumerable.Range(0, page.Width).Count(x => page.GetPixel(x, y) == blue) > page.Width / 2);
        }

        var preview = new PdfPreviewWindow(vm.BuildPdf()!, vm.ReportTitle, vm.SuggestedFileName(".pdf"));
        preview.Show();
        var pageText = preview.GetVisualDescendants().OfType<TextBlock>().Single(b => b.Name == "PageText");
        // Pages are rendered in the background, so the page label is polled for up to 10 seconds
        // (200 × 50 ms).
        for (var i = 0; i < 200 && string.IsNullOrEmpty(pageText.Text); i++) await Task.Delay(50);
        Assert.Equal(L.F("Página {0} de {1}", 1, pages.Count), pageText.Text);
        Assert.NotNull(preview.GetVisualDescendants().OfType<Image>().Single(i => i.Name == "PageImage").Source);
        preview.Close();

        var xlsx = new MemoryStream();
        await vm.ExportAsync(xlsx, pdf: false);
        using var wb = new XLWorkbook(new MemoryStream(xlsx.ToArray()));
        // Every user code from 1001 to 1012 starts with "10", so all 120 data rows are counted and
        // the header is not.
        Assert.Equal(120, wb.Worksheet(1).Column(1).CellsUsed(c => c.GetString().StartsWith("10")).Count());

        var mailed = MailHelper.SaveForMail(vm.BuildPdf()!, vm.SuggestedFileName(".pdf"));
        // SaveForMail writes a file to disk; the first four characters must be the PDF signature,
        // and the file is deleted whatever happens.
        try { Assert.StartsWith("%PDF", File.ReadAllText(mailed)[..4]); }
        finally { File.Delete(mailed); }
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task SavedFiltersComeBackAfterAReload() => Session.Dispatch(async () =>
    {
        await SeedAsync(1);
        var first = Shell();
        await first.AttendanceReports.LoadDepartmentsAsync();
        var att = first.AttendanceReports;
        att.Kind = ReportKindOption.All.Single(o => o.Kind == AttendanceReportKind.Absences);
        att.Period = PeriodOption.All.Single(p => p.Period == ReportPeriod.Custom);
        (att.From, att.To, att.Employee, att.Department) = (Day1, Day1.AddDays(14), "Ana", att.Departments[1]);
        att.FilterName = "Faltas de Ana";
        att.SaveFilterCommand.Execute(null);
        var inc = first.InconsistencyReports;
        (inc.Kind, inc.Pauses, inc.Overtime) = (InconsistencyKindOption.All[1], false, false);
        inc.FilterName = "Totales sin pausas";
        inc.SaveFilterCommand.Execute(null);

        // A second shell is a new set of view models, so the filters can only come back from where
        // they were saved.
        var again = Shell();
        await again.AttendanceReports.LoadDepartmentsAsync();
        att = again.AttendanceReports;
        Assert.Equal(["Faltas de Ana"], att.SavedFilterNames);
        // Choosing a saved filter by name applies all its fields at once, including switching the
        // period to custom.
        att.SavedFilter = "Faltas de Ana";
        Assert.Equal((AttendanceReportKind.Absences, true, Day1, Day1.AddDays(14), "Ana", "Operaciones"),
            (att.Kind.Kind, att.IsCustom, att.From, att.To, att.Employee, att.Department.Name));
        inc = again.InconsistencyReports;
        inc.SavedFilter = "Totales sin pausas";
        Assert.Equal((InconsistencyReportKind.Totals, InconsistencyKinds.Late | InconsistencyKinds.EarlyLeave | InconsistencyKinds.Absence | InconsistencyKinds.Incomplete),
            (inc.Kind.Kind, inc.SelectedKinds));
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task AnEmptyPeriodGivesEachPagesEmptyMessage() => Session.Dispatch(async () =>
    {
        await SeedAsync();
        var shell = Shell();
        await shell.Reports.SearchAsync();
        // The expected texts use the page's own format strings with every count at zero.
        Assert.Equal((false, L.F("{0:N0} día(s) de {1:N0} empleado(s); {2:N0} con una sola marca (resaltados).", 0, 0, 0)),
            (shell.Reports.HasData, shell.Reports.Summary));

        Fortnight(shell.AttendanceReports, AttendanceReportKind.Lateness);
        await shell.AttendanceReports.GenerateAsync();
        Assert.Equal((false, L.F("{0:N0} tardanza(s) de {1:N0} empleado(s); {2:N0} minutos en total.", 0, 0, 0)),
            (shell.AttendanceReports.HasData, shell.AttendanceReports.Table!.Summary));

        // The inconsistency page reports its summary in the shell status, not on a table.
        await shell.InconsistencyReports.GenerateAsync();
        Assert.Equal((false, L.F("{0} empleado(s) analizados, {1} con inconsistencias.", 0, 0)),
            (shell.InconsistencyReports.HasData, shell.Status.Message));
        // Even with no data the PDF renders as a single page instead of failing.
        Assert.Single(shell.InconsistencyReports.BuildPdf()!.GenerateImages(new ImageGenerationSettings { RasterDpi = 30 }));
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task AnInconsistentDayIsAuthorizedFromTheTimeCardAndTheAuthorizationsOpenForThePeriod() => Session.Dispatch(async () =>
    {
        await SeedAsync(2);
        var shell = Shell();
        var vm = shell.InconsistencyReports;
        (vm.Period, vm.From, vm.To) = (PeriodOption.All.Single(p => p.Period == ReportPeriod.Custom), Day1, Day1.AddDays(14));
        await vm.GenerateAsync();
        Assert.True(vm.CanAuthorize);
        // The PDF has one time card per employee, so two employees give two pages.
        Assert.Equal(2, vm.BuildPdf()!.GenerateImages(new ImageGenerationSettings { RasterDpi = 30 }).Count());   // one card per employee

        // Rows without a second cell, such as headings, are skipped; the one found is Ana's late
        // day.
        var row = vm.Rows.ToList().FindIndex(r => r.Cells.Count > 1 && r.Cells[1] == "05/11/25");
        Assert.Equal(RowStyle.Warning, vm.Rows[row].Style);
        // DayAt maps a row back to its employee, its date and the inconsistencies still pending;
        // the null-forgiving operator relies on the row being a day row.
        var (employee, date, pending) = vm.DayAt(row)!.Value;
        Assert.Equal(("1001", new DateOnly(2025, 11, 5), InconsistencyType.Late), (employee.EmployeeId, date, Assert.Single(pending).Type));
        // Uses the first paid reason that applies to late arrivals; the migration's seed rows
        // provide it.
        var reason = (await vm.LoadReasonsAsync()).First(r => r.AppliesTo.Has(InconsistencyType.Late) && r.IsPaid);
        // Authorizing the late arrival regenerates the report: the same day's row returns to the
        // normal style with nothing pending.
        await vm.AuthorizeDayAsync(employee.EmployeeId, date, pending.Select(p => p.Type), reason, null, false, "médico");
        row = vm.Rows.ToList().FindIndex(r => r.Cells.Count > 1 && r.Cells[1] == "05/11/25");
        Assert.Equal(RowStyle.Normal, vm.Rows[row].Style);
        Assert.Empty(vm.DayAt(row)!.Value.Pending);

        var xlsx = new MemoryStream();
        await vm.ExportAsync(xlsx, pdf: false);
        using (var wb = new XLWorkbook(new MemoryStream(xlsx.ToArray())))
            Assert.Contains(wb.Worksheet(1).CellsUsed(), c => c.GetString() == "Ana");

        // Opens the authorizations tab of the horarios page with the report's date range.
        vm.AuthorizeCommand.Execute(null);
        Assert.Equal(("horarios", SchedulesViewModel.AuthorizationsTab, Day1, Day1.AddDays(14)),
            (shell.SelectedPage?.Key, shell.Schedules.SelectedTab, shell.Schedules.Authorizations.From, shell.Schedules.Authorizations.To));
        // The authorizations load asynchronously after navigation, so the rows are polled for up
        // to 5 seconds (200 × 25 ms).
        for (var i = 0; i < 200 && shell.Schedules.Authorizations.Rows.Count == 0; i++) await Task.Delay(25);
        // Only Ana's absence is left to authorize; the late arrival was authorized above.
        var left = Assert.Single(shell.Schedules.Authorizations.Rows);   // the absence; the late arrival is authorized
        Assert.Equal(("1001", InconsistencyType.Absence), (left.EmployeeId, left.Item.Type));
        return true;
    }, CancellationToken.None);
}
