/*
 * Turns the per-employee, per-day rows from AttendanceEngine into printable ReportTable objects.
 * RunAsync loads the days, the rules and the overlapping inconsistency authorizations, applies the
 * authorizations, and hands the result to Build, which picks one of five private builders by
 * report kind. Each builder filters the days, orders them by department, name and employee code,
 * and emits detail rows; most builders also add per-employee subtotal and grand-total rows. Shared
 * formatters keep times, dates and minute counts consistent across reports, and PayrollTotals
 * aggregates any set of days for the payroll summary.
 */
using System.Globalization;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data.Attendance;
using CyriLin.Data.Schedules;
using Microsoft.EntityFrameworkCore;

namespace CyriLin.Data.Reports;

/// <summary>Reportes de asistencia armados sobre el motor de
/// <c>AttendanceEngine</c>. Cada reporte es una proyección diferente y reglas propias.</summary>
public static class AttendanceReports
{
    /// <summary>Título del reporte.</summary>
    public static string Title(AttendanceReportKind kind) => kind switch
    {
        AttendanceReportKind.Daily     => L.T("Asistencia diaria detallada"),
        AttendanceReportKind.Lateness  => L.T("Tardanzas"),
        AttendanceReportKind.Overtime  => L.T("Horas extra"),
        AttendanceReportKind.Absences  => L.T("Ausencias"),
        _                              => L.T("Resumen para planilla"),
    };

    /// <summary>Convierte minutos a texto <c>h:mm</c>; cero queda vacío.</summary>
    public static string H(int minutes)
    {
        // Zero becomes an empty cell so detail columns stay uncluttered; for example 135 minutes
        // gives "2:15", with the remainder padded to two digits.
        if (minutes == 0) return "";
        return $"{minutes / 60}:{minutes % 60:00}";
    }
    /// <summary>
    /// Same h:mm format, but zero prints "0:00"; used for totals and the overtime total column,
    /// where an empty cell would look like missing data.
    /// </summary>
    private static string HZ(int minutes) => $"{minutes / 60}:{minutes % 60:00}";
    /// <summary>
    /// Plain minute count in the current culture, blank for zero, for the lateness and early-leave
    /// detail columns.
    /// </summary>
    private static string M(int minutes) => minutes == 0 ? "" : minutes.ToString(CultureInfo.CurrentCulture);
    private static string N(int n) => n.ToString(CultureInfo.CurrentCulture);
    /// <summary>
    /// A timestamp whose calendar date differs from the attendance day gets a " +1" suffix, so an
    /// exit punched at 02:10 on the following day shows as "02:10 +1". A null punch prints empty.
    /// </summary>
    private static string Time(DateTime? t, DateOnly day) =>
        t is null ? "" : (DateOnly.FromDateTime(t.Value) == day ? t.Value.ToString("HH:mm") : t.Value.ToString("HH:mm") + " +1");
    private static string Date(DateOnly d) => d.ToString("yyyy-MM-dd");
    /// <summary>
    /// The "ddd" pattern uses the current culture, so the abbreviation follows the UI language.
    /// </summary>
    private static string DayName(DateOnly d) => d.ToDateTime(TimeOnly.MinValue).ToString("ddd");

    /// <summary>
    /// Localized status label shared by the Daily and Absences reports; the holiday branches assume
    /// HolidayName is set for those statuses.
    /// </summary>
    public static string StatusText(DailyAttendance d)
    {
        var s = d.Status switch
        {
            DayStatus.Worked        => L.T("Trabajado"),
            DayStatus.Absent        => L.T("Falta"),
            // El nombre del permiso, si el día tiene uno.
            DayStatus.Excused       => d.Absence is { } a ? AbsenceTexts.Name(a) : L.T("Justificado"),
            DayStatus.Holiday       => L.F("Feriado: {0}", d.HolidayName!),
            DayStatus.HolidayWorked => L.F("Feriado trabajado: {0}", d.HolidayName!),
            DayStatus.Rest          => L.T("Descanso"),
            DayStatus.RestWorked    => L.T("Descanso trabajado"),
            DayStatus.NoSchedule    => L.T("Sin horario"),
            DayStatus.WorkedNoSchedule => L.T("Trabajado sin horario"),
            _                          => L.T("Pendiente"),
        };
        // The missing-punch marker is added on top of any status, so a worked day lacking a punch
        // reads "Trabajado · marca faltante".
        if (d.MissingPunch) s += " · " + L.T("marca faltante");
        return s;
    }

    /// <summary>
    /// Absence takes precedence: an absent day is an error row even if it also has a missing punch.
    /// Otherwise, any lateness, early leave or missing punch makes it a warning.
    /// </summary>
    private static RowStyle StyleOf(DailyAttendance d) =>
        d.Status == DayStatus.Absent ? RowStyle.Error
        : d.MissingPunch || d.LateMinutes > 0 || d.EarlyLeaveMinutes > 0 ? RowStyle.Warning
        : RowStyle.Normal;

    private static IEnumerable<IGrouping<(string Id, string Name, string? Dept), DailyAttendance>> ByEmployee(IEnumerable<DailyAttendance> days) =>
        days.GroupBy(d => (Id: d.EmployeeId, d.Name, Dept: d.Department))
            .OrderBy(g => g.Key.Dept ?? "\uFFFF", StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(g => g.Key.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(g => g.Key.Id);

    /// <summary>Construye la tabla de un reporte específico a partir de una corrida del
    /// motor.</summary>
    public static ReportTable Build(AttendanceReportKind kind,
                                    IReadOnlyList<DailyAttendance> days,
                                    DateOnly from, DateOnly to,
                                    AttendanceRules rules)
    {
        // The period subtitle is computed once and shared by all builders; Payroll folds it into a
        // longer subtitle that also lists the rules.
        var subtitle = L.F("Del {0:yyyy-MM-dd} al {1:yyyy-MM-dd}",
            from.ToDateTime(TimeOnly.MinValue), to.ToDateTime(TimeOnly.MinValue));

        // Any kind not listed here, including Payroll itself, falls through to the payroll
        // summary, matching the default branch of Title.
        return kind switch
        {
            AttendanceReportKind.Daily     => Daily(days, subtitle),
            AttendanceReportKind.Lateness  => Lateness(days, subtitle),
            AttendanceReportKind.Overtime  => Overtime(days, subtitle, rules),
            AttendanceReportKind.Absences  => Absences(days, subtitle),
            _                              => Payroll(days, subtitle, rules),
        };
    }

    /// <summary>
    /// Headers pass through L.T when the column is created, so every builder gets localized column
    /// titles without translating them itself.
    /// </summary>
    private static ReportColumn C(string h, float w, ColumnAlign a = ColumnAlign.Left)
        => new(L.T(h), w, a);

    private static ReportTable Daily(IReadOnlyList<DailyAttendance> days, string subtitle)
    {
        var columns = new[]
        {
            C("Código", 60), C("Nombre", 150), C("Departamento", 110), C("Fecha", 82),
            C("Día", 40), C("Turno", 100), C("Entrada", 58, ColumnAlign.Center), C("Salida", 62, ColumnAlign.Center),
            C("Método", 70, ColumnAlign.Center), C("Tarde (min)", 56, ColumnAlign.Right),
            C("Sal. antic. (min)", 62, ColumnAlign.Right), C("Ordinarias", 64, ColumnAlign.Right),
            C("Nocturnas", 62, ColumnAlign.Right), C("Extra diurna", 62, ColumnAlign.Right),
            C("Extra nocturna", 66, ColumnAlign.Right), C("Estado", 170),
        };
        var rows = new List<ReportRow>();
        // Rest days and days with no schedule are dropped, but RestWorked and WorkedNoSchedule are
        // different statuses and stay in. The filtered list also feeds the summary counts.
        var relevant = days.Where(d => d.Status is not (DayStatus.Rest or DayStatus.NoSchedule)).ToList();
        // Sorted directly rather than through ByEmployee because this report has no subtotal rows;
        // the keys follow ByEmployee's order, with the date as the last key.
        foreach (var d in relevant.OrderBy(d => d.Department ?? "\uFFFF", StringComparer.CurrentCultureIgnoreCase)
                                  .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                                  .ThenBy(d => d.EmployeeId)
                                  .ThenBy(d => d.Date))
        {
            rows.Add(new ReportRow(new[]
            {
                d.EmployeeId, d.Name, d.Department ?? "", Date(d.Date), DayName(d.Date),
                d.ShiftName ?? "", Time(d.In, d.Date), Time(d.Out, d.Date), d.Methods,
                M(d.LateMinutes), M(d.EarlyLeaveMinutes),
                // Ordinarias incluye también las horas de feriado y de descanso.
                H(d.RegularMinutes + d.HolidayMinutes + d.RestDayMinutes),
                H(d.NightMinutes), H(d.OvertimeDayMinutes), H(d.OvertimeNightMinutes),
                StatusText(d),
            }, StyleOf(d)));
        }
        // Counts are taken over the filtered list, so rest and unscheduled days never inflate the
        // day total.
        var summary = L.F("{0:N0} día(s): {1:N0} faltas, {2:N0} tardanzas, {3:N0} con marca faltante.",
            relevant.Count, relevant.Count(d => d.IsAbsent), relevant.Count(d => d.IsLate), relevant.Count(d => d.MissingPunch));
        return new ReportTable(Title(AttendanceReportKind.Daily), subtitle, columns, rows, summary);
    }

    private static ReportTable Lateness(IReadOnlyList<DailyAttendance> days, string subtitle)
    {
        var columns = new[]
        {
            C("Código", 60), C("Nombre", 170), C("Departamento", 120), C("Fecha", 82),
            C("Día", 40), C("Turno", 120), C("Entrada esperada", 80, ColumnAlign.Center),
            C("Entrada", 70, ColumnAlign.Center), C("Minutos tarde", 80, ColumnAlign.Right),
        };
        var rows = new List<ReportRow>();
        // Only days with positive late minutes appear. The same list feeds the grand total and the
        // summary, so all three agree.
        var late = days.Where(d => d.LateMinutes > 0).ToList();
        foreach (var grp in ByEmployee(late))
        {
            foreach (var d in grp.OrderBy(d => d.Date))
                rows.Add(new ReportRow(new[]
                {
                    d.EmployeeId, d.Name, d.Department ?? "", Date(d.Date), DayName(d.Date), d.ShiftName ?? "",
                    Time(d.ScheduledStart, d.Date), Time(d.In, d.Date), N(d.LateMinutes),
                }, RowStyle.Normal));
            // The subtotal row has nine cells to line up with the nine columns: the label sits
            // under Nombre and the minute sum under Minutos tarde.
            rows.Add(new ReportRow(new[] { "", L.F("Total {0}: {1} tardanza(s)", grp.Key.Name, grp.Count()), "", "", "", "", "", "", N(grp.Sum(d => d.LateMinutes)) }, RowStyle.Subtotal));
        }
        // The grand-total row is skipped when nobody was late, leaving an empty table with just
        // the summary.
        if (late.Count > 0)
            rows.Add(new ReportRow(new[] { "", L.T("Total general"), "", "", "", "", "", "", N(late.Sum(d => d.LateMinutes)) }, RowStyle.Total));
        var summary = L.F("{0:N0} tardanza(s) de {1:N0} empleado(s); {2:N0} minutos en total.",
            late.Count, late.Select(d => d.EmployeeId).Distinct().Count(), late.Sum(d => d.LateMinutes));
        return new ReportTable(Title(AttendanceReportKind.Lateness), subtitle, columns, rows, summary);
    }

    private static ReportTable Overtime(IReadOnlyList<DailyAttendance> days, string subtitle, AttendanceRules rules)
    {
        var columns = new[]
        {
            C("Código", 60), C("Nombre", 160), C("Departamento", 110), C("Fecha", 82),
            C("Día", 40), C("Turno", 110), C("Salida esperada", 76, ColumnAlign.Center), C("Salida", 66, ColumnAlign.Center),
            C("Extra diurna", 70, ColumnAlign.Right), C("Extra nocturna", 74, ColumnAlign.Right), C("Total extra", 70, ColumnAlign.Right),
        };
        var rows = new List<ReportRow>();
        // A day qualifies on its OvertimeMinutes total alone; its day and night parts are shown as
        // they come from the engine.
        var extra = days.Where(d => d.OvertimeMinutes > 0).ToList();
        foreach (var grp in ByEmployee(extra))
        {
            // Detail rows leave a zero day or night part blank through H but print the total
            // through HZ, so every row shows a total even when one part is zero.
            foreach (var d in grp.OrderBy(d => d.Date))
                rows.Add(new ReportRow(new[]
                {
                    d.EmployeeId, d.Name, d.Department ?? "", Date(d.Date), DayName(d.Date), d.ShiftName ?? "",
                    Time(d.ScheduledEnd, d.Date), Time(d.Out, d.Date),
                    H(d.OvertimeDayMinutes), H(d.OvertimeNightMinutes), HZ(d.OvertimeMinutes),
                }, RowStyle.Normal));
            // Subtotals and grand totals use HZ throughout, so a zero sum still prints "0:00". The
            // label goes under Nombre and the three sums under the last three columns, for eleven
            // cells in all.
            rows.Add(new ReportRow(new[] { "", L.F("Total {0}", grp.Key.Name), "", "", "", "", "", "", HZ(grp.Sum(d => d.OvertimeDayMinutes)), HZ(grp.Sum(d => d.OvertimeNightMinutes)), HZ(grp.Sum(d => d.OvertimeMinutes)) }, RowStyle.Subtotal));
        }
        if (extra.Count > 0)
            rows.Add(new ReportRow(new[] { "", L.T("Total general"), "", "", "", "", "", "", HZ(extra.Sum(d => d.OvertimeDayMinutes)), HZ(extra.Sum(d => d.OvertimeNightMinutes)), HZ(extra.Sum(d => d.OvertimeMinutes)) }, RowStyle.Total));
        // The surcharge percentage is only shown for reference; no amount is computed from it
        // here.
        var summary = L.F("{0} de horas extra de {1:N0} empleado(s). Recargo configurado: {2} %.",
            HZ(extra.Sum(d => d.OvertimeMinutes)), extra.Select(d => d.EmployeeId).Distinct().Count(), rules.OvertimeSurchargePercent);
        return new ReportTable(Title(AttendanceReportKind.Overtime), subtitle, columns, rows, summary);
    }

    private static ReportTable Absences(IReadOnlyList<DailyAttendance> days, string subtitle)
    {
        var columns = new[]
        {
            C("Código", 60), C("Nombre", 180), C("Departamento", 130), C("Fecha", 82),
            C("Día", 40), C("Turno", 130), C("Tipo", 130), C("Con goce", 70, ColumnAlign.Center),
        };
        var rows = new List<ReportRow>();
        // Only unexcused absences and excused days are listed; holidays, rest days and worked days
        // never appear.
        var interesting = days.Where(d => d.Status is DayStatus.Absent or DayStatus.Excused).ToList();
        foreach (var grp in ByEmployee(interesting))
        {
            foreach (var d in grp.OrderBy(d => d.Date))
            {
                var absent = d.Status == DayStatus.Absent;
                // An unexcused absence is always unpaid. An excused day is unpaid only for
                // UnpaidLeave, and an excused day with no absence type counts as paid.
                // PayrollTotals splits ExcusedPaid and ExcusedUnpaid the same way.
                var withPay = absent ? L.T("No") : d.Absence switch
                {
                    AbsenceType.UnpaidLeave => L.T("No"),
                    _ => L.T("Sí"),
                };
                rows.Add(new ReportRow(new[]
                {
                    d.EmployeeId, d.Name, d.Department ?? "", Date(d.Date), DayName(d.Date), d.ShiftName ?? "",
                    absent ? L.T("Falta (sin justificar)") : StatusText(d), withPay,
                }, absent ? RowStyle.Error : RowStyle.Normal));
            }
            // Unlike the lateness and overtime reports, there is no grand-total row here; period
            // totals appear only in the summary line.
            rows.Add(new ReportRow(new[] { "", L.F("Total {0}: {1} falta(s), {2} justificada(s)", grp.Key.Name, grp.Count(d => d.Status == DayStatus.Absent), grp.Count(d => d.Status == DayStatus.Excused)), "", "", "", "", "", "" }, RowStyle.Subtotal));
        }
        var summary = L.F("{0:N0} falta(s) sin justificar y {1:N0} día(s) justificados.",
            interesting.Count(d => d.Status == DayStatus.Absent), interesting.Count(d => d.Status == DayStatus.Excused));
        return new ReportTable(Title(AttendanceReportKind.Absences), subtitle, columns, rows, summary);
    }

    private static ReportTable Payroll(IReadOnlyList<DailyAttendance> days, string subtitle, AttendanceRules rules)
    {
        var columns = new[]
        {
            C("Código", 52), C("Nombre", 140), C("Días prog.", 46, ColumnAlign.Right),
            C("Días trab.", 46, ColumnAlign.Right), C("Faltas", 42, ColumnAlign.Right),
            C("Justif. con goce", 54, ColumnAlign.Right), C("Sin goce", 44, ColumnAlign.Right),
            C("Tardanzas", 52, ColumnAlign.Right), C("Min. tarde", 48, ColumnAlign.Right),
            C("Min. sal. antic.", 54, ColumnAlign.Right), C("Ordinarias", 56, ColumnAlign.Right),
            C("Nocturnas", 56, ColumnAlign.Right), C("Extra diurna", 56, ColumnAlign.Right),
            C("Extra nocturna", 58, ColumnAlign.Right), C("Feriado trab.", 54, ColumnAlign.Right),
            C("Descanso trab.", 56, ColumnAlign.Right), C("Marcas falt.", 50, ColumnAlign.Right),
        };
        var rows = new List<ReportRow>();
        // Por departamento, con un subtotal por sección.
        var porDept = days.GroupBy(d => d.Department).OrderBy(g => g.Key ?? "\uFFFF", StringComparer.CurrentCultureIgnoreCase);
        // Departments are grouped by the raw value, so all null departments form one section,
        // labeled "(Sin departamento)" just below.
        foreach (var dept in porDept)
        {
            var nombre = dept.Key ?? L.T("(Sin departamento)");
            // Section header: a blank code cell, the upper-cased department name, then empty cells
            // padding the row out to the column count.
            rows.Add(new ReportRow(new[] { "", nombre.ToUpper(CultureInfo.CurrentCulture) }.Concat(Enumerable.Repeat("", columns.Length - 2)).ToArray(), RowStyle.Subtotal));
            foreach (var grp in ByEmployee(dept))
            {
                // Each employee's totals come from that employee's days only. The cell order from
                // Cells must match the column order from Días prog. onward.
                var t = PayrollTotals.Of(grp);
                // Same precedence as StyleOf but applied to totals: any absence makes the row an
                // error, otherwise any lateness or missing punch makes it a warning. Early leave
                // alone does not raise a warning here.
                var style = t.Absent > 0 ? RowStyle.Error
                    : t.LateCount > 0 || t.Missing > 0 ? RowStyle.Warning
                    : RowStyle.Normal;
                rows.Add(new ReportRow([grp.Key.Id, grp.Key.Name, .. t.Cells()], style));
            }
            // The department subtotal is recomputed from all of the department's days rather than
            // from the employee rows; every count and sum is additive, so the numbers match.
            rows.Add(new ReportRow(["", L.F("Subtotal {0}", nombre), .. PayrollTotals.Of(dept).Cells()], RowStyle.Subtotal));
        }
        // With no days at all, the table gets no section rows and no grand total.
        if (days.Count > 0)
            rows.Add(new ReportRow(["", L.T("Total general"), .. PayrollTotals.Of(days).Cells()], RowStyle.Total));
        // The rules text becomes the table's subtitle and the employee count becomes the summary
        // line. The night window is printed from NightStart to DayStart.
        var summary = subtitle + "  ·  " + L.F(
            "Recargo horas extra {0} %, recargo nocturno {1} % (jornada nocturna {2:HH:mm}-{3:HH:mm}); tope {4} h diarias / {5} h semanales.",
            rules.OvertimeSurchargePercent, rules.NightSurchargePercent,
            rules.NightStart.ToDateTime(), rules.DayStart.ToDateTime(),
            rules.DailyHours, rules.WeeklyHours);
        // Title is passed the Payroll kind explicitly, while Build reaches this method for any
        // unlisted kind as well.
        return new ReportTable(Title(AttendanceReportKind.Payroll), summary, columns, rows,
            L.F("{0:N0} empleado(s). Horas en formato h:mm.", days.Select(d => d.EmployeeId).Distinct().Count()));
    }

    /// <summary>
    /// Anchors a TimeOnly to today's date so L.F can format it with the HH:mm pattern; only the
    /// time part is printed.
    /// </summary>
    private static DateTime ToDateTime(this TimeOnly t) => DateTime.Today.Add(t.ToTimeSpan());

    /// <summary>Corre el motor de asistencia para el período, aplica encima las
    /// autorizaciones de inconsistencias de RR. HH. y arma el reporte pedido.</summary>
    public static async Task<ReportTable> RunAsync(CyriLinDbContext db,
        AttendanceReportKind kind, DateOnly from, DateOnly to, AttendanceFilter? filter = null,
        DateTime? now = null, CancellationToken ct = default)
    {
        // The engine run and the rules load are awaited one after the other on the same DbContext,
        // which does not support concurrent operations.
        var days = await AttendanceEngine.RunAsync(db, from, to, filter, now, ct);
        var rules = await AttendanceEngine.LoadRulesAsync(db, ct);
        // Autorizaciones que se cruzan con el período.
        var auths = await db.InconsistencyAuthorizations.AsNoTracking()
            .Where(a => a.Date <= to && (a.To ?? a.Date) >= from)
            .ToListAsync(ct);
        // An authorization without a To value covers only its Date. The query above therefore
        // keeps any single day or range that touches the period, including ranges that start
        // before from. Apply returns the adjusted list that every report then uses.
        days = PayrollAuthorizations.Apply(days, auths, rules);
        return Build(kind, days, from, to, rules);
    }

    /// <summary>Totales de planilla de un conjunto de días.</summary>
    public sealed record PayrollTotals(int Scheduled, int Worked, int Absent, int ExcusedPaid, int ExcusedUnpaid,
                                       int LateCount, int LateMinutes, int EarlyMinutes, int Regular, int Night,
                                       int OtDay, int OtNight, int Holiday, int Rest, int Missing)
    {
        /// <summary>
        /// Materializes the days once, so the fifteen passes below all run over one in-memory list.
        /// </summary>
        public static PayrollTotals Of(IEnumerable<DailyAttendance> days)
        {
            var list = days.ToList();
            // Scheduled counts days that have a shift name and are neither a plain holiday nor
            // pending, so absent and excused days with a shift count as scheduled. An excused day
            // with no absence type counts as paid, because null is not UnpaidLeave. Regular
            // excludes holiday and rest minutes, which have their own columns, unlike the daily
            // report's Ordinarias.
            return new PayrollTotals(
                list.Count(d => d.ShiftName != null && d.Status is not (DayStatus.Holiday or DayStatus.Pending)),
                list.Count(d => d.Status is DayStatus.Worked or DayStatus.HolidayWorked or DayStatus.RestWorked or DayStatus.WorkedNoSchedule),
                list.Count(d => d.Status == DayStatus.Absent),
                list.Count(d => d.Status == DayStatus.Excused && d.Absence != AbsenceType.UnpaidLeave),
                list.Count(d => d.Status == DayStatus.Excused && d.Absence == AbsenceType.UnpaidLeave),
                list.Count(d => d.LateMinutes > 0),
                list.Sum(d => d.LateMinutes),
                list.Sum(d => d.EarlyLeaveMinutes),
                list.Sum(d => d.RegularMinutes),
                list.Sum(d => d.NightMinutes),
                list.Sum(d => d.OvertimeDayMinutes),
                list.Sum(d => d.OvertimeNightMinutes),
                list.Sum(d => d.HolidayMinutes),
                list.Sum(d => d.RestDayMinutes),
                list.Count(d => d.MissingPunch));
        }

        /// <summary>
        /// Fifteen cells in the payroll column order after code and name: counts and minute totals
        /// as numbers, hour totals in h:mm, with zero shown as "0:00".
        /// </summary>
        public IReadOnlyList<string> Cells() =>
        [
            N(Scheduled), N(Worked), N(Absent), N(ExcusedPaid), N(ExcusedUnpaid),
            N(LateCount), N(LateMinutes), N(EarlyMinutes),
            HZ(Regular), HZ(Night), HZ(OtDay), HZ(OtNight), HZ(Holiday), HZ(Rest),
            N(Missing),
        ];
    }
}
