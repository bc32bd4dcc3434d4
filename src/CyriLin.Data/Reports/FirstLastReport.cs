using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Localization;
using System.Text;

namespace CyriLin.Data.Reports;

/// <summary>Una fila = un empleado-día. Entre muchas personas no basta apilar marcas:
/// RRHH necesita la <b>primera y la última marca de cada uno</b> para cada día.</summary>
public static class FirstLastReport
{
    /// <summary>"8:07" a partir de un tiempo. Las horas se acumulan sin límite, así que no
    /// pueden venir de un miembro de <see cref="TimeSpan"/>.</summary>
    public static string Hours(TimeSpan t) => $"{(int)t.TotalHours}:{t.Minutes:00}";

    /// <summary>La lógica entera, sin base de datos: marcas ya leídas → filas y totales.</summary>
    public static FirstLastResult Build(
        IEnumerable<PunchItem> punches,
        Func<string, DateTime, DateOnly>? dayOf = null,
        DateOnly? from = null, DateOnly? to = null)
    {
        // By default the calendar date of the punch is the work day.
        dayOf ??= (_, t) => DateOnly.FromDateTime(t);

        // Rows are grouped by employee and work day as given by dayOf, and from/to filter on that
        // day rather than on the timestamp. This drops the extra margin days that RunAsync reads.
        var rows = punches
            .GroupBy(p => (p.UserId, Day: dayOf(p.UserId, p.Timestamp)))
            .Where(g => from is null || g.Key.Day >= from)
            .Where(g => to is null || g.Key.Day <= to)
            .Select(g =>
            {
                // A group always has at least one punch, so p[0] exists.
                var p = g.OrderBy(p => p.Timestamp).ToList();
                var first = p[0].Timestamp;
                // With a single punch there is no last mark, and the elapsed time stays zero
                // instead of 0:00 from first to first.
                DateTime? last = p.Count > 1 ? p[^1].Timestamp : null;
                return new FirstLastRow(
                    g.Key.UserId,
                    p.Select(p => p.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "",
                    g.Key.Day, first, last, p.Count,
                    last is { } l ? l - first : TimeSpan.Zero,
                    string.Join(", ", p.Select(p => p.Device).Distinct().Order()),
                    string.Join(" / ", p.Select(p => p.Method).Where(m => m.Length > 0).Distinct()));
            })
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.UserId).ThenBy(r => r.Date)
            .ToList();

        // Totals come from the already filtered rows, so only days in range count. The name is
        // taken from the employee's first row.
        var totals = rows
            .GroupBy(r => r.UserId)
            .Select(g => new EmployeeTotal(
                g.Key, g.First().Name, g.Count(),
                g.Sum(r => r.Punches),
                TimeSpan.FromTicks(g.Sum(r => r.Total.Ticks)),
                g.Count(r => r.IsSingle)))
            .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(t => t.UserId)
            .ToList();

        return new FirstLastResult(rows, totals);
    }

    /// <summary>Lee de la base y arma el reporte.</summary>
    public static async Task<FirstLastResult> RunAsync(
        CyriLinDbContext db, DateTime from, DateTime to,
        int? deviceId = null, string? employee = null, CancellationToken ct = default)
    {
        // Un día de margen a cada lado: el día de trabajo lo decide el turno, no la fecha.
        var start = from.Date.AddDays(-1);
        // The end bound is exclusive, so from Monday to Friday reads from Sunday 00:00 up to, but
        // not including, the Sunday after. All of Saturday is read.
        var end = to.Date.AddDays(2);

        var q = db.AttendanceLogs.AsNoTracking().Where(a => a.Timestamp >= start && a.Timestamp < end);
        if (deviceId is { } d) q = q.Where(a => a.DeviceId == d);

        var query = q
            .GroupJoin(db.Employees, a => a.UserId, e => e.UserId,
                (a, emp) => new { a, emp })
            .SelectMany(x => x.emp.DefaultIfEmpty(), (x, e) => new
            {
                x.a.UserId,
                Name = e != null ? e.Name : "",
                x.a.Timestamp,
                Device = x.a.Device.Name,
                x.a.VerifyMode,
                x.a.VerifyCode,
            });

        // The filter runs after the join, so it can match the name too. An employee with no
        // Employees row has an empty name and matches only by code.
        var text = employee?.Trim() ?? "";
        if (text.Length > 0)
            query = query.Where(r => r.UserId.Contains(text) || r.Name.Contains(text));

        var rows = await query.ToListAsync(ct);

        // El día de trabajo es el del turno: una marca de las 5 AM de un turno de noche es del
        // día ANTERIOR, y de a una no hay forma de saberlo sin mirar el turno.
        var dayOf = await Attendance.AttendanceEngine.ShiftDayMapAsync(
            db, rows.Select(r => (r.UserId, r.Timestamp)), ct);

        // Passing the requested dates trims the margin days back out once each punch has its shift
        // day.
        return Build(rows.Select(r => new PunchItem(
                r.UserId, r.Name, r.Timestamp, r.Device,
                CyriLin.Core.Abstractions.VerifyCodes.Describe(r.VerifyMode, r.VerifyCode))),
            dayOf, DateOnly.FromDateTime(from), DateOnly.FromDateTime(to));
    }

    /// <summary>Un libro, dos hojas: <b>Primero y Último</b> (una fila por empleado-día,
    /// resaltando los días de una sola marca) y <b>Totales</b>.</summary>
    public static void WriteXlsx(Stream output, FirstLastResult r, DateTime from, DateTime to)
    {
        using var wb = new XLWorkbook();

        var det = wb.Worksheets.Add(L.T("Primero y Último"));
        det.Cell(1, 1).Value = L.F("Reporte Primero y Último: {0:yyyy-MM-dd} a {1:yyyy-MM-dd}", from, to);
        det.Cell(1, 1).Style.Font.Bold = true;
        det.Cell(1, 1).Style.Font.FontSize = 13;

        int head = 3;
        WriteHeader(det, head, DetailHeaders());
        int row = head + 1;
        foreach (var d in r.Rows)
        {
            det.Cell(row, 1).SetValue(d.UserId);
            det.Cell(row, 2).SetValue(d.Name);
            // A real date value with a display format, so Excel can sort and filter by date.
            det.Cell(row, 3).SetValue(d.Date.ToDateTime(TimeOnly.MinValue)); det.Cell(row, 3).Style.DateFormat.Format = "yyyy-mm-dd";
            det.Cell(row, 4).SetValue(d.FirstText);
            det.Cell(row, 5).SetValue(d.LastText);
            det.Cell(row, 6).SetValue(d.Punches);
            det.Cell(row, 7).SetValue(d.TotalText);
            det.Cell(row, 8).SetValue(d.Devices);
            det.Cell(row, 9).SetValue(d.Methods);
            // Resalta los días de una sola marca
            if (d.IsSingle) det.Range(row, 1, row, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF3CD");
            row++;
        }
        det.Columns(1, 9).AdjustToContents();
        // Freezes the title, the blank row and the header row.
        det.SheetView.FreezeRows(head);

        var tot = wb.Worksheets.Add(L.T("Totales"));
        WriteHeader(tot, 1, TotalHeaders());
        row = 2;
        foreach (var t in r.Totals)
        {
            tot.Cell(row, 1).SetValue(t.UserId);
            tot.Cell(row, 2).SetValue(t.Name);
            tot.Cell(row, 3).SetValue(t.Days);
            tot.Cell(row, 4).SetValue(t.Punches);
            tot.Cell(row, 5).SetValue(t.TotalText);
            tot.Cell(row, 6).SetValue(t.SingleDays);
            row++;
        }
        tot.Columns(1, 6).AdjustToContents();
        tot.SheetView.FreezeRows(1);

        wb.SaveAs(output);
    }

    static string[] DetailHeaders() => new[]
    {
        L.T("Código"), L.T("Nombre"), L.T("Fecha"), L.T("Primera marca"),
        L.T("Última marca"), L.T("Marcas"), L.T("Tiempo total"),
        L.T("Relojes"), L.T("Método"),
    };

    static string[] TotalHeaders() => new[]
    {
        L.T("Código"), L.T("Nombre"), L.T("Días"), L.T("Marcas"),
        L.T("Tiempo total"), L.T("Días con marca única"),
    };

    static void WriteHeader(IXLWorksheet ws, int row, string[] headers)
    {
        for (int c = 0; c < headers.Length; c++)
        {
            var cell = ws.Cell(row, c + 1);
            cell.Value = headers[c];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F3B73");
            cell.Style.Font.FontColor = XLColor.White;
        }
    }

    public static void WriteCsv(Stream output, FirstLastResult r)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(';', DetailHeaders().Select(Csv)));
        foreach (var d in r.Rows) sb.AppendLine(string.Join(';', new[]
        {
            Csv(d.UserId), Csv(d.Name), d.DateText, d.FirstText, d.LastText,
            d.Punches.ToString(System.Globalization.CultureInfo.InvariantCulture),
            d.TotalText, Csv(d.Devices), Csv(d.Methods),
        }));
        // The BOM lets Excel detect UTF-8. leaveOpen keeps the caller's stream usable, and
        // disposing the writer at the end of the method flushes it.
        using var w = new StreamWriter(output, new UTF8Encoding(true), leaveOpen: true);
        w.Write(sb.ToString());
    }

    /// <summary>
    /// Quotes a field only when it holds the ';' separator or a quote, doubling inner quotes, so
    /// a"b becomes "a""b".
    /// </summary>
    static string Csv(string s) => s.Contains(';') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
