using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Data;
using CyriLin.Data.Attendance;
using CyriLin.Data.Reports;

namespace CyriLin.Tests.Data;

public class AttendanceTests
{
    static readonly DateOnly Day = new(2026, 12, 9); // a Wednesday

    /// <summary>Ana works 08:00–17:00 Monday to Friday with a fixed hour of lunch; she punched at 08:25 and 18:30.</summary>
    static async Task<CyriLinDbContext> DayWithPunchesAsync()
    {
        var db = await (await TestDb.NewAsync()).CreateDbContextAsync();
        var device = TestDb.Entrada();
        var shift = new ShiftTemplate
        {
            Name = "Diurno", Start = new(8, 0), End = new(17, 0), LateToleranceMinutes = 10,
            BreakMode = BreakMode.Fixed, BreakMinutes = 60, Days = WorkDays.MondayToFriday,
        };
        db.AddRange(device, shift, new Employee { UserId = "100", Name = "Ana" });
        await db.SaveChangesAsync();
        db.ScheduleAssignments.Add(new ScheduleAssignment { EmployeeId = "100", ShiftTemplateId = shift.Id, From = new(2026, 1, 1) });
        foreach (var t in new[] { new TimeOnly(8, 25), new TimeOnly(18, 30) })
            db.AttendanceLogs.Add(new AttendanceLog
            {
                DeviceId = device.Id, UserId = "100", Timestamp = Day.ToDateTime(t),
                VerifyMode = VerifyMode.Fingerprint, VerifyCode = 1, State = PunchState.Unknown,
            });
        await db.SaveChangesAsync();
        return db;
    }

    [Fact]
    public async Task A_day_with_a_late_arrival_and_overtime()
    {
        await using var db = await DayWithPunchesAsync();
        var d = Assert.Single(await AttendanceEngine.RunAsync(db, Day, Day, now: Day.AddDays(1).ToDateTime(TimeOnly.MinValue)));
        Assert.Equal((DayStatus.Worked, "Diurno"), (d.Status, d.ShiftName));
        Assert.Equal((25, 0, 90), (d.LateMinutes, d.EarlyLeaveMinutes, d.OvertimeMinutes));
        Assert.Equal(8 * 60, d.ExpectedMinutes);
    }

    [Fact]
    public async Task A_report_runs_to_a_pdf_and_an_xlsx_file()
    {
        await using var db = await DayWithPunchesAsync();
        var table = await AttendanceReports.RunAsync(db, AttendanceReportKind.Payroll, Day, Day,
            now: Day.AddDays(1).ToDateTime(TimeOnly.MinValue));
        Assert.Contains(table.Rows, r => r.Cells.Contains("Ana"));

        var dir = Directory.CreateTempSubdirectory().FullName;
        var pdf = Path.Combine(dir, "planilla.pdf");
        var xlsx = Path.Combine(dir, "planilla.xlsx");
        using (var s = File.Create(pdf)) ReportExport.WritePdf(s, table);
        using (var s = File.Create(xlsx)) ReportExport.WriteXlsx(s, table);

        Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..8]);
        using var wb = new XLWorkbook(xlsx);
        Assert.Contains(wb.Worksheet(1).CellsUsed(), c => c.GetString() == "Ana");
    }
}
