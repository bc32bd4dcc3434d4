using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Contracts;
using CyriLin.Core.Localization;
using CyriLin.Data.Attendance;
using CyriLin.Data.Schedules;

namespace CyriLin.Data.Mobile;

/// <summary>The self-service ("mi portal") rules: what the employee sees of
/// her own day, history and schedule, and how a mobile punch is judged.
/// Pure, or over one DbContext; the endpoints only route.</summary>
public static class SelfService
{
    /// <summary>The speed beyond which a jump between two located punches is
    /// impossible; the server only flags it, never denies.</summary>
    public const double MaxSpeedMetersPerSecond = 70;

    /// <summary>A day's shift as the portal shows it, with the single suggested
    /// break time rounded down to five minutes.</summary>
    public static ShiftDayDto ShiftOf(DaySchedule day, Holiday? holiday)
    {
        // Without a shift or its times, the day carries no hours or break, only its rest flag and
        // holiday.
        if (day.Shift is null || day.Start is null || day.End is null)
            return new ShiftDayDto(day.Date, null, null, null, default, 0, null,
                day.IsRestDay, holiday?.Name);
        var shift = day.Shift;
        var start = day.Start.Value;
        var end = day.End.Value;
        // The suggested break sits centred in the shift: start plus half of (span minus break),
        // floored at zero. For example, 08:00–17:00 is 540 minutes; with a 60-minute break, (540 −
        // 60) / 2 = 240, so the break is suggested at 12:00. A break longer than the shift is
        // suggested at the start.
        DateTime? fromLocal = shift.BreakMode != BreakMode.None && shift.BreakMinutes > 0
            ? start.AddMinutes(Math.Max(0, ((end - start).TotalMinutes - shift.BreakMinutes) / 2))
            : null;
        // Rounds down to the five-minute mark and drops the seconds, so 12:07:30 becomes 12:05:00.
        if (fromLocal is { } local)
            fromLocal = new DateTime(local.Year, local.Month, local.Day, local.Hour,
                local.Minute / 5 * 5, 0);
        return new ShiftDayDto(day.Date, shift.Name, start, end, shift.BreakMode,
            shift.BreakMinutes, fromLocal, false, holiday?.Name);
    }

    /// <summary>
    /// With no matching employee this yields a default tuple, so DepartmentId is null for every
    /// lookup that follows.
    /// </summary>
    static async Task<(string? Name, int? DepartmentId)> EmployeeAsync(
        CyriLinDbContext db, string id, CancellationToken ct) =>
        await db.Employees.AsNoTracking().Where(e => e.UserId == id)
            .Select(e => new ValueTuple<string?, int?>(e.Name, e.DepartmentId))
            .FirstOrDefaultAsync(ct);

    /// <summary>The employee's today: her shift, the punches assigned to it,
    /// and the punch the client suggests next.</summary>
    public static async Task<MyDayResponse> TodayAsync(
        CyriLinDbContext db, string id, DateTime now, CancellationToken ct = default)
    {
        var emp = await EmployeeAsync(db, id, ct);
        var rules = await AttendanceEngine.LoadRulesAsync(db, ct);
        var resolver = await ScheduleResolver.LoadAsync(db, ct);
        var today = DateOnly.FromDateTime(now);
        var calendar = await WorkCalendar.LoadAsync(db, today.AddDays(-2), today.AddDays(2), ct);
        // Range(-2, 5) yields offsets −2 through +2, the same five days the calendar covers.
        var days = Enumerable.Range(-2, 5)
            .Select(i => resolver.Resolve(id, emp.DepartmentId, today.AddDays(i))).ToList();
        var from = today.AddDays(-2).ToDateTime(TimeOnly.MinValue);
        var to = today.AddDays(2).ToDateTime(TimeOnly.MinValue);
        var log = await db.AttendanceLogs.AsNoTracking()
            .Where(a => a.UserId == id && a.Timestamp >= from && a.Timestamp < to)
            .OrderBy(a => a.Timestamp)
            .Select(a => new { a.Timestamp, a.State, Device = a.Device!.Name })
            .ToListAsync(ct);
        var perDay = AttendanceCalculator.AssignToDays(
            log.Select(l => l.Timestamp).ToList(), days, rules);
        // Days holds today−2 through today+2, so yesterday and today are always present here.
        var yesterday = days.First(d => d.Date == today.AddDays(-1));
        var current = days.First(d => d.Date == today);
        // A night shift from yesterday that is still open (an odd number of
        // punches, within the late window after its end) is still the current day.
        if (yesterday.Shift is { CrossesMidnight: true }
            && yesterday.End is { } finish
            && now < finish.AddMinutes(rules.LateWindowMinutes)
            && perDay.TryGetValue(yesterday.Date, out var overnight)
            && overnight.Count % 2 == 1)
            current = yesterday;
        var mine = perDay.GetValueOrDefault(current.Date) ?? [];
        var shift = ShiftOf(current, calendar.HolidayOn(current.Date));
        // Log rows are matched to the day by timestamp value alone.
        var log2 = log.Where(l => mine.Contains(l.Timestamp)).ToList();
        var inferred = PunchLabels.Infer(log2.Select(l => l.State).ToList(), shift.BreakMode);
        // The inferred labels line up with log2 by index. A punch still labelled Unknown is shown
        // as an entry.
        var punches = log2.Select((l, i) => new DayPunchDto(
            l.Timestamp, inferred[i] == PunchState.Unknown ? PunchState.CheckIn : inferred[i],
            l.Device, false)).ToList();
        var suggestion = PunchSuggestion.Suggest(shift,
            punches.Select(p => p.State).ToList(), now);
        return new MyDayResponse(shift, punches, suggestion,
            PunchSuggestion.OptionsFor(shift), now);
    }

    /// <summary>Her history: each day through the one calculator, with the
    /// scheduled shift and a day's reasons, plus the current week's totals.</summary>
    public static async Task<MyHistoryResponse> HistoryAsync(
        CyriLinDbContext db, string id, DateOnly from, DateOnly to,
        DateTime now, CancellationToken ct = default)
    {
        var days = (await AttendanceEngine.RunAsync(db, from, to,
            new AttendanceFilter(id, null), now, ct))
            .Where(d => d.EmployeeId == id).OrderBy(d => d.Date).ToList();
        // Rest and unscheduled days are listed only when they have punches.
        var rows = days.Where(d => d.Status is not (DayStatus.Rest or DayStatus.NoSchedule)
            || d.Punches.Count > 0)
            .Select(d => new DayStatusDto(d.Date, d.ShiftName, d.In, d.Out,
                d.WorkedMinutes, Tags(d))).ToList();
        // The week at a glance: from the week's start through the computed days.
        var today = DateOnly.FromDateTime(now);
        var weekStart = ScheduleResolver.WeekStart(today);
        // Only computed days count toward the week. If the requested range ends before the week
        // starts, every total is zero.
        var week = days.Where(d => d.Date >= weekStart).ToList();
        var worked = week.Where(d => d.Status is DayStatus.Worked or DayStatus.HolidayWorked
            or DayStatus.RestWorked or DayStatus.WorkedNoSchedule).ToList();
        // Absences are counted over the whole week, while the other figures count worked days
        // only.
        var kpis = new WeekKpisDto(worked.Count,
            worked.Count(d => d.In is not null && d.LateMinutes == 0),
            worked.Count(d => d.LateMinutes > 0), worked.Sum(d => d.LateMinutes),
            worked.Sum(d => d.OvertimeMinutes), worked.Sum(d => d.WorkedMinutes),
            week.Count(d => d.Status == DayStatus.Absent));
        return new MyHistoryResponse(from, to, rows, kpis);
    }

    /// <summary>A day's reasons: its status, late or on time, early leave,
    /// overtime, and whether the day is complete. Tags are keys plus
    /// magnitudes — the client localizes.</summary>
    public static IReadOnlyList<DayTagDto> Tags(DailyAttendance d)
    {
        var tags = new List<DayTagDto>();
        // Statuses that return here get exactly one tag. RestWorked and HolidayWorked keep their
        // worked minutes and go on to the checks below, and Worked adds nothing here.
        switch (d.Status)
        {
            case DayStatus.Absent: tags.Add(new("Absent", 0)); return tags;
            case DayStatus.Excused: tags.Add(new("Excused", 0)); return tags;
            case DayStatus.Pending: tags.Add(new("Pending", 0)); return tags;
            case DayStatus.Holiday: tags.Add(new("Holiday", 0)); return tags;
            case DayStatus.Rest or DayStatus.NoSchedule: tags.Add(new("Rest", 0)); return tags;
            case DayStatus.RestWorked: tags.Add(new("RestWorked", d.WorkedMinutes)); break;
            case DayStatus.HolidayWorked: tags.Add(new("HolidayWorked", d.WorkedMinutes)); break;
        }
        // Only a plain worked day with an entry gets Late or OnTime, so rest and holiday work
        // never do.
        if (d.Status == DayStatus.Worked && d.In is not null)
            tags.Add(d.LateMinutes > 0 ? new DayTagDto("Late", d.LateMinutes) : new DayTagDto("OnTime", 0));
        if (d.EarlyLeaveMinutes > 0) tags.Add(new("EarlyLeave", d.EarlyLeaveMinutes));
        if (d.OvertimeMinutes > 0) tags.Add(new("Overtime", d.OvertimeMinutes));
        // A day is Complete only with both an entry and an exit and no missing punch.
        tags.Add(!d.MissingPunch && d.In is not null && d.Out is not null
            ? new("Complete", 0) : new("Incomplete", 0));
        return tags;
    }

    /// <summary>Her schedule: each day of the range resolved, with its holiday.</summary>
    public static async Task<MyScheduleResponse> ScheduleAsync(
        CyriLinDbContext db, string id, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        var emp = await EmployeeAsync(db, id, ct);
        var resolver = await ScheduleResolver.LoadAsync(db, ct);
        var calendar = await WorkCalendar.LoadAsync(db, from, to, ct);
        var days = new List<ShiftDayDto>();
        // Both ends of the range are inclusive. When from is after to, the list is empty.
        for (var date = from; date <= to; date = date.AddDays(1))
            days.Add(ShiftOf(resolver.Resolve(id, emp.DepartmentId, date),
                calendar.HolidayOn(date)));
        return new MyScheduleResponse(from, to, days);
    }

    /// <summary>Why a mobile punch is suspicious — a self-declared mock
    /// location, an impossible jump from her latest located punch of the prior
    /// six hours, the client's own warnings — or null; at most 200 characters.</summary>
    public static async Task<string?> SuspicionAsync(
        CyriLinDbContext db, string id, DateTime when, double lat, double lon,
        bool mock, string? clientWarnings, CancellationToken ct = default)
    {
        var warnings = new List<string>();
        if (mock) warnings.Add(L.T("ubicación simulada"));
        var since = when.AddHours(-6);
        var previous = await db.AttendanceLogs.AsNoTracking()
            .Join(db.PunchEvidence, a => a.Id, x => x.AttendanceLogId, (a, x) => new { a, x })
            .Where(t => t.a.UserId == id && t.a.Timestamp >= since && t.a.Timestamp <= when
                && t.x.Latitude != null && t.x.Longitude != null)
            .OrderByDescending(t => t.a.Timestamp)
            .Select(t => new { t.a.Timestamp, t.x.Latitude, t.x.Longitude })
            .FirstOrDefaultAsync(ct);
        if (previous is not null)
        {
            // The query only picks rows with both coordinates set, so these values are non-null.
            var meters = Geofences.DistanceMeters(previous.Latitude!.Value, previous.Longitude!.Value, lat, lon);
            // The floor of one second keeps the division finite when both punches share a
            // timestamp. Five kilometres in 60 seconds is about 83 m/s, which is above the limit
            // and gets flagged.
            var seconds = Math.Max(1, (when - previous.Timestamp).TotalSeconds);
            // Jumps of one kilometre or less are never flagged, however short the gap between
            // punches.
            if (meters > 1000 && meters / seconds > MaxSpeedMetersPerSecond)
                warnings.Add(L.F("salto imposible: {0:N1} km en {1:N0} min", meters / 1000, seconds / 60));
        }
        if (!string.IsNullOrWhiteSpace(clientWarnings))
            warnings.Add(clientWarnings.Trim());
        var joined = string.Join("; ", warnings);
        // Returns null when nothing was found. Otherwise the text is cut at 200 characters, which
        // may split a warning in the middle.
        return joined.Length == 0 ? null : joined.Length > 200 ? joined[..200] : joined;
    }

    /// <summary>Whether a geofence verdict lies within the reading's own
    /// accuracy of the radius.</summary>
    public static bool IsDoubtful(double? distance, double? radius, double? accuracy) =>
        distance is { } d && radius is { } r && accuracy is > 0 && Math.Abs(d - r) <= accuracy.Value;
}
