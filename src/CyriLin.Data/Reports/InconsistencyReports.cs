/*
 * Builds three tabular inconsistency reports (an analysed time card, per-employee totals and an
 * itemised detail) from daily attendance. RunAsync loads the attendance days, rules,
 * authorizations overlapping the period, authorization reasons and the first company-settings
 * record, then hands them to Build. Build groups the days per employee, runs InconsistencyAnalyzer
 * on each employee's date-ordered days and computes totals restricted to the requested kinds. The
 * table builders then turn that result into ReportTable rows, each re-filtering items by the same
 * kinds. The small formatting helpers keep minute values and punch times consistent across all
 * three layouts.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data.Attendance;

namespace CyriLin.Data.Reports;

public static class InconsistencyReports
{
    public static async Task<InconsistencyResult> RunAsync(
        CyriLinDbContext db, DateOnly from, DateOnly to,
        AttendanceFilter? filter = null,
        InconsistencyKinds kinds = InconsistencyKinds.All,
        DateTime? now = null, CancellationToken ct = default)
    {
        // A reversed range is swapped rather than rejected, so every query below can assume from
        // <= to.
        if (to < from) (from, to) = (to, from);
        var days = await AttendanceEngine.RunAsync(db, from, to, filter, now, ct);
        var rules = await AttendanceEngine.LoadRulesAsync(db, ct);

        // An authorization with no To covers only its own Date, so it overlaps the period when
        // Date falls between from and to. A ranged one qualifies when it starts on or before to
        // and ends on or after from.
        var auths = await db.InconsistencyAuthorizations.AsNoTracking()
            .Where(a => a.Date <= to && (a.To ?? a.Date) >= from)
            .ToListAsync(ct);
        var reasons = await db.AuthorizationReasons.AsNoTracking().ToDictionaryAsync(r => r.Id, ct);
        var company = await db.CompanySettings.AsNoTracking().FirstOrDefaultAsync(ct);

        // All database work is done by this point; Build needs only in-memory data and can be
        // called directly with prepared lists.
        return Build(days, rules, auths, reasons, from, to, kinds, company);
    }

    /// <summary>Núcleo puro (testeable): parte marcas en inconsistencias por empleado y día, filtra por tipo.</summary>
    public static InconsistencyResult Build(
        IEnumerable<DailyAttendance> days, AttendanceRules rules,
        IReadOnlyList<InconsistencyAuthorization> auths,
        IReadOnlyDictionary<int, AuthorizationReason> reasons,
        DateOnly from, DateOnly to, InconsistencyKinds kinds,
        CompanySettings? company = null)
    {
        var analyzer = new InconsistencyAnalyzer(rules, auths, reasons);
        // Days must be ordered by date before analysis; the employee's name and department are
        // taken from the first record of the group.
        var employees = days.GroupBy(d => d.EmployeeId)
            .Select(g =>
            {
                // Analyses hold every detected item, while the totals count only the selected
                // kinds; the tables filter the items again with Kinds.Has.
                var analyses = analyzer.Analyze(g.OrderBy(d => d.Date));
                var first = g.First();
                return new EmployeeAnalysis(g.Key, first.Name, first.Department, analyses,
                    InconsistencyTotals.Of(analyses, kinds));
            })
            .OrderBy(e => e.Name)
            .ToList();

        // A null settings record, or one whose name is empty or whitespace, falls back to a fixed
        // default name.
        return new InconsistencyResult(
            string.IsNullOrWhiteSpace(company?.Name) ? "Dravonix Biométrico" : company!.Name,
            company?.Subtitle, company?.Logo, from, to, kinds, employees);
    }

    // ---- formato ----

    public static string H(int minutes) => minutes != 0 ? HH(minutes) : "-";
    /// <summary>
    /// Formats signed minutes as hours and minutes with the sign applied once, e.g. -75 gives
    /// "-01:15" and 605 gives "10:05". Hours above 99 simply print more digits.
    /// </summary>
    public static string HH(int minutes) => $"{(minutes < 0 ? "-" : "")}{Math.Abs(minutes) / 60:00}:{Math.Abs(minutes) % 60:00}";
    /// <summary>
    /// H shows zero as "-" and HB shows it as a blank cell; non-zero values use the same HH format.
    /// </summary>
    public static string HB(int minutes) => minutes != 0 ? HH(minutes) : "";
    public static string N(int n) => n != 0 ? n.ToString(CultureInfo.InvariantCulture) : "-";

    public static string DayAbbrev(DateOnly d) => d.DayOfWeek switch
    {
        DayOfWeek.Monday => L.T("Lu"),
        DayOfWeek.Tuesday => L.T("Ma"),
        DayOfWeek.Wednesday => L.T("Mi"),
        DayOfWeek.Thursday => L.T("Ju"),
        DayOfWeek.Friday => L.T("Vi"),
        DayOfWeek.Saturday => L.T("Sa"),
        _ => L.T("Do"),
    };

    /// <summary>
    /// Sunday gets no trailing colon; every other day label ends with ":".
    /// </summary>
    public static string DayLabel(DateOnly d) =>
        d.DayOfWeek == DayOfWeek.Sunday ? DayAbbrev(d) : DayAbbrev(d) + ":";

    /// <summary>
    /// Any kind other than TimeCard or Totals takes the detail title, matching the fallback in
    /// Table.
    /// </summary>
    public static string Title(InconsistencyReportKind k) => k switch
    {
        InconsistencyReportKind.TimeCard => L.T("TARJETA DE ASISTENCIAS ANALIZADA"),
        InconsistencyReportKind.Totals => L.T("TOTAL DE INCONSISTENCIAS"),
        _ => L.T("DETALLE DE INCONSISTENCIAS"),
    };

    public static string Legend(InconsistencyKinds k)
    {
        // Each kind is shown as "[X]=name" when its flag is set in the selection and "[ ]=name"
        // otherwise, so the legend always lists all six kinds.
        static string Box(bool on, string name) => "[" + (on ? "X" : " ") + "]=" + name;
        var sep = "  ";
        return string.Join(sep, [
            Box(k.HasFlag(InconsistencyKinds.Late), L.T("ENT-Tarde")),
            Box(k.HasFlag(InconsistencyKinds.EarlyLeave), L.T("SAL-Antes")),
            Box(k.HasFlag(InconsistencyKinds.Absence), L.T("Ausencias")),
            Box(k.HasFlag(InconsistencyKinds.Incomplete), L.T("Incompletas")),
            Box(k.HasFlag(InconsistencyKinds.Pause), L.T("Pausas")),
            Box(k.HasFlag(InconsistencyKinds.Overtime), L.T("ST/Ext")),
        ]);
    }

    /// <summary>
    /// Returns an empty string for null.
    /// </summary>
    static string Time(DateTime? t) => t?.ToString("dd/MM/yy HH:mm", CultureInfo.InvariantCulture) ?? "";

    /// <summary>Dd/MM HH:mm si el día no es el de la tarjeta, de lo contrario HH:mm.</summary>
    public static string PunchTime(DateTime? t, DateOnly day)
    {
        // A null punch gives an empty cell. A punch on another calendar day, such as a night-shift
        // exit the next morning, also shows its day and month.
        if (t is not { } dt) return "";
        return DateOnly.FromDateTime(dt) == day
            ? dt.ToString("HH:mm", CultureInfo.InvariantCulture)
            : dt.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Código de agenda traducido para vistas y reportes.</summary>
    public static string Agenda(string code) => code.Length > 0 ? L.T(code) : "";
    /// <summary>
    /// Missing scheduled times render as empty cells.
    /// </summary>
    public static string ShiftTime(DateTime? t) => t?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Builds a two-level header as "group|sub", the separator used by every grouped column below.
    /// </summary>
    static string G(string group, string sub) => L.T(group) + "|" + L.T(sub);

    /// <summary>X = sin goce · "" = justificada · □ = no justificada.</summary>
    public static string UnpaidBox(Inconsistency i) =>
        i.Unpaid ? "X" : (i.Justified ? "" : "□");

    // ---- tarjeta de asistencias ----

    public static ReportTable TimeCardTable(InconsistencyResult r)
    {
        // The 13 base columns are followed by two blocks of 8 from AddInconsistencyCols, giving 29
        // in total. Every data row below must supply exactly that many cells, in this order.
        var cols = new List<ReportColumn>
        {
            new(L.T("Día"), 22, ColumnAlign.Center), new(L.T("Fecha"), 42, ColumnAlign.Center),
            new(L.T("Agen."), 24, ColumnAlign.Center), new(L.T("Cod. Horario"), 42, ColumnAlign.Left),
            new(G("Turno", "Ent."), 26, ColumnAlign.Center), new(G("Turno", "Sal."), 26, ColumnAlign.Center),
            new(L.T("Mov."), 40, ColumnAlign.Center), new(L.T("Inicio"), 40, ColumnAlign.Center),
            new(L.T("Fin"), 50, ColumnAlign.Center), new(L.T("Método"), 34, ColumnAlign.Center),
            new(G("Horas", "Diur."), 30, ColumnAlign.Right), new(G("Horas", "Noct."), 30, ColumnAlign.Right),
            new(L.T("Jor. Ext."), 20, ColumnAlign.Center),
        };
        void AddInconsistencyCols(string code)
        {
            // This order must match the 8 cells returned by InconsistencyCells.
            cols.Add(new(code, 20, ColumnAlign.Center));
            cols.Add(new(L.T("Total"), 30, ColumnAlign.Right));
            cols.Add(new(G("No.Autor.", "Diur."), 28, ColumnAlign.Right));
            cols.Add(new(G("No.Autor.", "Noct."), 28, ColumnAlign.Right));
            cols.Add(new(G("Autorizada", "Diur."), 28, ColumnAlign.Right));
            cols.Add(new(G("Autorizada", "Noct."), 28, ColumnAlign.Right));
            cols.Add(new(L.T("Autorización"), 50, ColumnAlign.Left));
            cols.Add(new(L.T("Sin Goce"), 22, ColumnAlign.Center));
        }

        // The first block holds the day's entry inconsistency and the second its exit
        // inconsistency.
        AddInconsistencyCols(L.T("In.I"));
        AddInconsistencyCols(L.T("In.F"));

        var rows = new List<ReportRow>();
        foreach (var emp in r.Employees)
        {
            // The employee header row carries code and name, padded with blanks to the full column
            // count.
            rows.Add(new([emp.PaddedCode, emp.Name, .. Enumerable.Repeat("", cols.Count - 2)], RowStyle.Subtotal));
            foreach (var dayA in emp.Days)
            {
                var day = dayA.Day;

                // Only items of the selected kinds are shown. The first 'E' item fills the entry
                // block and the first 'S' item the exit block; any later items, including extra E
                // or S ones, get their own rows.
                var toDay = dayA.Items.Where(i => r.Kinds.Has(i.Type)).ToList();
                var entry = toDay.FirstOrDefault(i => i.Movement == 'E');
                var exit = toDay.FirstOrDefault(i => i.Movement == 'S');
                var rest = toDay.Where(i => i != entry && i != exit).ToList();

                // If any shown item of the day is pending, the whole day row is styled as a
                // warning.
                var pending = toDay.Any(i => i.IsPending);

                // Sin marca de salida, se muestra la salida programada si hubo entrada.
                var endStr = day.Out is { } o
                    ? PunchTime(o, day.Date)
                    : day.ScheduledEnd is { } se && day.In is not null ? PunchTime(se, day.Date) : "";

                // 13 day cells plus two 8-cell blocks; a missing entry or exit yields 8 blank
                // cells.
                rows.Add(new([
                    DayLabel(day.Date), day.Date.ToString("dd/MM/yy", CultureInfo.InvariantCulture),
                    Agenda(day.Agenda), day.ShiftCode is { } c ? "G " + c : "",
                    ShiftTime(day.ScheduledStart), ShiftTime(day.ScheduledEnd),
                    L.T("ENT-SAL"), PunchTime(day.In, day.Date), endStr, day.Methods,
                    HB(dayA.DayWorked), HB(dayA.NightWorked), dayA.Extended ? "X" : "",
                    .. InconsistencyCells(entry), .. InconsistencyCells(exit),
                ], pending ? RowStyle.Warning : RowStyle.Normal));
                // Extra items leave the first six columns blank and fill movement and time, then 5
                // blanks to reach 13. Their item fills the first block and the second block is
                // left empty.
                foreach (var i in rest)
                    rows.Add(new([
                        .. Enumerable.Repeat("", 6), Movement(i), PunchTime(i.At, day.Date), "", "", "", "", "", .. InconsistencyCells(i), .. InconsistencyCells(null),
                    ], i.IsPending ? RowStyle.Warning : RowStyle.Normal));
            }
            // The footer is a single cell holding the employee's totals text.
            rows.Add(new([FooterText(emp.Totals)], RowStyle.Total));
        }
        return new ReportTable(Title(InconsistencyReportKind.TimeCard) + " - " + r.Period, r.Company,
            cols, rows, Legend(r.Kinds));
    }

    /// <summary>
    /// Arguments are passed in placeholder order. AbsenceCount goes in unformatted, so zero prints
    /// as "0", unlike IncompleteCount, which goes through N and prints "-".
    /// </summary>
    public static string FooterText(InconsistencyTotals t) => L.F(
        "ENT-Tardes (ET): {0} · SAL-Antes (SA): {1} · Incompletas (IN): {2} · Pausas (PA): {3} · " +
        "Ausencias (AU): {4} ({5}) · Sobretiempo (ST): {6} / {7} · Extras (EX): {8} / {9} · " +
        "Pausas F.Jrn. (PAFJ): {10} · Descanso (DE): {11} / {12} · Feriado (FE): {13} / {14} · " +
        "Diurnas: {15} · Nocturnas: {16}",
        HH(t.LateMinutes), HH(t.EarlyMinutes), N(t.IncompleteCount), HH(t.PauseMinutes),
        t.AbsenceCount, HH(t.AbsenceMinutes), HH(t.OvertimeDay), HH(t.OvertimeNight),
        HH(t.ExtraDay), HH(t.ExtraNight),
        HH(t.PauseOutsideMinutes), HH(t.RestDay), HH(t.RestNight), HH(t.HolidayDay), HH(t.HolidayNight),
        HH(t.WorkedDay), HH(t.WorkedNight));

    // ---- totales ----

    public static ReportTable TotalsTable(InconsistencyResult r)
    {
        // 21 columns; TotalsCells returns the matching 21 values.
        var cols = new List<ReportColumn>
        {
            new(L.T("Código"), 62, ColumnAlign.Left), new(L.T("Nombre"), 170, ColumnAlign.Left),
            new(G("ENT-Tardes", "Núm."), 30, ColumnAlign.Right), new(G("ENT-Tardes", "Tiempo"), 38, ColumnAlign.Right),
            new(G("SAL-Antes", "Núm."), 30, ColumnAlign.Right), new(G("SAL-Antes", "Tiempo"), 38, ColumnAlign.Right),
            new(G("Incomp.", "Núm."), 30, ColumnAlign.Right), new(G("Incomp.", "Tiempo"), 38, ColumnAlign.Right),
            new(G("Pausas", "Núm."), 30, ColumnAlign.Right), new(G("Pausas", "Tiempo"), 38, ColumnAlign.Right),
            new(G("Ausencias", "Núm."), 30, ColumnAlign.Right), new(G("Ausencias", "Tiempo"), 38, ColumnAlign.Right),
            new(G("Extras", "Núm."), 30, ColumnAlign.Right), new(G("Extras", "Diurno"), 38, ColumnAlign.Right),
            new(G("Extras", "Noctur."), 38, ColumnAlign.Right),
            new(G("Sobretiempos", "Diurno"), 38, ColumnAlign.Right), new(G("Sobretiempos", "Noctur."), 38, ColumnAlign.Right),
            new(G("Descanso", "Diurno"), 38, ColumnAlign.Right), new(G("Descanso", "Noctur."), 38, ColumnAlign.Right),
            new(G("Feriado", "Diurno"), 38, ColumnAlign.Right), new(G("Feriado", "Noctur."), 38, ColumnAlign.Right),
        };
        var rows = new List<ReportRow>();
        // Employees whose totals are empty are skipped unless their day or night overtime adds up
        // to more than zero.
        foreach (var e in r.Employees.Where(e => !e.Totals.IsEmpty || e.Totals.OvertimeDay + e.Totals.OvertimeNight > 0))
            rows.Add(new(TotalsCells(e.PaddedCode, e.Name, e.Totals), RowStyle.Normal));
        // The grand total sums every employee in the result, including those skipped above.
        var sum = Sum(r.Employees.Select(e => e.Totals));
        rows.Add(new(TotalsCells("", L.T("TOTAL GENERAL"), sum), RowStyle.Total));
        return new ReportTable(Title(InconsistencyReportKind.Totals) + " - " + r.Period, r.Company,
            cols, rows, Legend(r.Kinds));
    }

    /// <summary>
    /// The incomplete-time column is always "-"; only the incomplete count is reported.
    /// </summary>
    static IReadOnlyList<string> TotalsCells(string code, string name, InconsistencyTotals t) =>
    [
        code, name, N(t.LateCount), H(t.LateMinutes), N(t.EarlyCount), H(t.EarlyMinutes),
        N(t.IncompleteCount), "-", N(t.PauseCount), H(t.PauseMinutes),
        N(t.AbsenceCount), H(t.AbsenceMinutes), N(t.ExtraCount), H(t.ExtraDay), H(t.ExtraNight),
        H(t.OvertimeDay), H(t.OvertimeNight), H(t.RestDay), H(t.RestNight),
        H(t.HolidayDay), H(t.HolidayNight),
    ];

    public static InconsistencyTotals Sum(IEnumerable<InconsistencyTotals> list)
    {
        // The input is materialised once because it is enumerated for every field. An empty input
        // yields all-zero totals.
        var l = list.ToList();
        return new InconsistencyTotals
        {
            LateCount = l.Sum(x => x.LateCount), LateMinutes = l.Sum(x => x.LateMinutes),
            EarlyCount = l.Sum(x => x.EarlyCount), EarlyMinutes = l.Sum(x => x.EarlyMinutes),
            IncompleteCount = l.Sum(x => x.IncompleteCount),
            PauseCount = l.Sum(x => x.PauseCount), PauseMinutes = l.Sum(x => x.PauseMinutes),
            AbsenceCount = l.Sum(x => x.AbsenceCount), AbsenceMinutes = l.Sum(x => x.AbsenceMinutes),
            OvertimeCount = l.Sum(x => x.OvertimeCount), OvertimeDay = l.Sum(x => x.OvertimeDay), OvertimeNight = l.Sum(x => x.OvertimeNight),
            ExtraCount = l.Sum(x => x.ExtraCount), ExtraDay = l.Sum(x => x.ExtraDay), ExtraNight = l.Sum(x => x.ExtraNight),
            RestCount = l.Sum(x => x.RestCount), RestDay = l.Sum(x => x.RestDay), RestNight = l.Sum(x => x.RestNight),
            HolidayCount = l.Sum(x => x.HolidayCount), HolidayDay = l.Sum(x => x.HolidayDay), HolidayNight = l.Sum(x => x.HolidayNight),
            PauseOutsideCount = l.Sum(x => x.PauseOutsideCount), PauseOutsideMinutes = l.Sum(x => x.PauseOutsideMinutes),
            WorkedDay = l.Sum(x => x.WorkedDay), WorkedNight = l.Sum(x => x.WorkedNight),
            AuthorizedDay = l.Sum(x => x.AuthorizedDay), AuthorizedNight = l.Sum(x => x.AuthorizedNight),
            UnauthorizedDay = l.Sum(x => x.UnauthorizedDay), UnauthorizedNight = l.Sum(x => x.UnauthorizedNight),
        };
    }

    // ---- detalle ----

    public static ReportTable DetailTable(InconsistencyResult r)
    {
        // 12 columns; each item row below supplies 12 cells in this order.
        var cols = new List<ReportColumn>
        {
            new(L.T("Fecha"), 66, ColumnAlign.Left), new(L.T("Tipo de Marca"), 54, ColumnAlign.Left),
            new(L.T("Fecha/Hora Inconsistencia"), 72, ColumnAlign.Center), new(L.T("Tipo Inconsistencia"), 62, ColumnAlign.Left),
            new(G("Total No Autorizado", "Total"), 34, ColumnAlign.Right),
            new(G("Total No Autorizado", "Diurno"), 34, ColumnAlign.Right),
            new(G("Total No Autorizado", "Noctur."), 34, ColumnAlign.Right),
            new(G("Total Autorizado", "Total"), 34, ColumnAlign.Right),
            new(G("Total Autorizado", "Diurno"), 34, ColumnAlign.Right),
            new(G("Total Autorizado", "Noctur."), 34, ColumnAlign.Right),
            new(L.T("Autorización"), 92, ColumnAlign.Left), new(L.T("Sin Goce"), 22, ColumnAlign.Center),
        };
        var rows = new List<ReportRow>();
        foreach (var e in r.Employees)
        {
            // Items appear in day order and, within a day, in the analyzer's order.
            var items = DetailItems(e, r.Kinds).ToList();
            if (items.Count == 0) continue;   // el detalle va solo de quienes tienen inconsistencias
            // The header row is padded with blanks to the full column count.
            rows.Add(new([e.PaddedCode, e.Name, .. Enumerable.Repeat("", cols.Count - 2)], RowStyle.Subtotal));
            foreach (var i in items)
                rows.Add(new([DayLabel(i.Date) + " " + i.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    Movement(i), i.At?.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) ?? "",
                    i.Name, HB(i.UnauthorizedMinutes), HB(i.UnauthorizedDay), HB(i.UnauthorizedNight),
                    HB(i.AuthorizedMinutes), HB(i.AuthorizedDay), HB(i.AuthorizedNight),
                    i.ReasonName ?? "", UnpaidBox(i)], i.IsPending ? RowStyle.Warning : RowStyle.Normal));
            // Two summary rows always follow the items; the incomplete figure in the first is
            // always printed as "00:00".
            var t = e.Totals;
            rows.Add(new([L.F("ENT-Tardes: {0}     Incompletas: {1}     Pausas: {2}     Sobretiempos: D: {3}   N: {4}",
                HH(t.LateMinutes), HH(0), HH(t.PauseMinutes), HH(t.OvertimeDay), HH(t.OvertimeNight))], RowStyle.Total));
            rows.Add(new([L.F("SAL-Antes: {0}     Ausencias: {1}     Pausas (FJ): {2}     Extras: D: {3}   N: {4}",
                HH(t.EarlyMinutes), HH(t.AbsenceMinutes), HH(t.PauseOutsideMinutes), HH(t.ExtraDay), HH(t.ExtraNight))], RowStyle.Total));
            // A third row for rest-day and holiday work is added only when either count is
            // positive.
            if (t.RestCount + t.HolidayCount > 0)
                rows.Add(new([L.F("Jornada en descanso: D: {0}   N: {1}     Jornada en feriado: D: {2}   N: {3}",
                    HH(t.RestDay), HH(t.RestNight), HH(t.HolidayDay), HH(t.HolidayNight))], RowStyle.Total));
        }
        return new ReportTable(Title(InconsistencyReportKind.Detail) + " - " + r.Period, r.Company,
            cols, rows, Legend(r.Kinds));
    }

    /// <summary>
    /// Flattens all days' items and keeps only those whose type is among the selected kinds; this
    /// is the same test used for the time card rows.
    /// </summary>
    public static IEnumerable<Inconsistency> DetailItems(EmployeeAnalysis e, InconsistencyKinds kinds) =>
        e.Days.SelectMany(d => d.Items).Where(i => kinds.Has(i.Type));

    /// <summary>
    /// 'E', 'S', 'J' and 'P' map to their own labels; any other movement character falls back to
    /// the generic label.
    /// </summary>
    public static string Movement(Inconsistency i) => i.Movement switch
    {
        'E' => L.T("ENT-SAL(E)"), 'S' => L.T("ENT-SAL(S)"), 'J' => L.T("ENT-SAL(J)"), 'P' => L.T("PS-PE"), _ => L.T("ENT-SAL"),
    };

    // ---- despacho ----

    public static ReportTable Table(InconsistencyResult r, InconsistencyReportKind kind) => kind switch
    {
        InconsistencyReportKind.TimeCard => TimeCardTable(r),
        InconsistencyReportKind.Totals => TotalsTable(r),
        _ => DetailTable(r),
    };

    /// <summary>
    /// Always yields 8 cells. The total minutes use HH, so a zero shows as "00:00", while the day
    /// and night splits use HB and leave zeros blank; a null item yields 8 empty strings.
    /// </summary>
    internal static IEnumerable<string> InconsistencyCells(Inconsistency? i) => i is null
        ? ["", "", "", "", "", "", "", ""]
        : [i.Code, HH(i.Minutes),
           HB(i.UnauthorizedDay), HB(i.UnauthorizedNight), HB(i.AuthorizedDay), HB(i.AuthorizedNight),
           i.ReasonCode ?? "", UnpaidBox(i)];
}
