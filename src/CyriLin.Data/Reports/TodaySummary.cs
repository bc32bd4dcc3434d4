using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;

namespace CyriLin.Data.Reports;

/// <summary>Snapshot of "today" for the dashboard: headcount, who is in
/// right now, activity by clock and the fleet's sync/reachability health.
/// </summary>
public sealed record TodayResult(
    DateOnly Day,
    int ActiveEmployees,
    int Present,
    int PunchesToday,
    IReadOnlyList<RecentPunch> Recent,
    IReadOnlyList<DeviceToday> Devices,
    IReadOnlyList<AbsentEmployee> Absent)
{
    /// <summary>How many active employees have no punch today — the list of
    /// who has NOT checked in (the thing a supervisor checks first thing).</summary>
    public int AbsentCount => Absent.Count;
}

/// <summary>Builds the "Today" dashboard. Pure data query (testable offline):
/// reachability is probed separately, only when the app asks for it.</summary>
public static class TodaySummary
{
    public static async Task<TodayResult> RunAsync(
        CyriLinDbContext db, DateTime day, int recent = 15,
        CancellationToken ct = default)
    {
        // The window is half-open, from midnight to the next midnight. A call at 14:30 counts
        // punches from 00:00 up to, but not including, 00:00 the next day.
        var start = day.Date;
        var end = start.AddDays(1);

        // This is only a query. Each await below sends its own round trip against the same filter.
        var logs = db.AttendanceLogs
            .Where(l => l.Timestamp >= start && l.Timestamp < end);

        var punchesToday = await logs.CountAsync(ct);

        // Headcount: every employee still active. The badge (UserId) is the
        // human-facing ID.
        var active = await db.Employees
            .Where(e => e.IsActive)
            .Select(e => new { e.UserId, e.Name })
            .ToListAsync(ct);

        // Badges are compared by exact, case-sensitive text. Present counts every badge that
        // punched, including unknown or inactive ones, so it can exceed ActiveEmployees.
        var presentIds = (await logs.Select(l => l.UserId).Distinct().ToListAsync(ct))
            .ToHashSet(StringComparer.Ordinal);

        // Exceptions: active employees who have NOT punched today.
        var absent = active
            .Where(e => !presentIds.Contains(e.UserId))
            .OrderBy(e => e.Name)
            .ThenBy(e => e.UserId)
            .Select(e => new AbsentEmployee(e.UserId, e.Name))
            .ToList();

        // Most recent punches with the person's name, resolved by a left join
        // on the badge so punches from unknown badges still show up.
        var raw = await (
                from l in logs.OrderByDescending(x => x.Timestamp).Take(recent)
                join e in db.Employees on l.UserId equals e.UserId into people
                from e in people.DefaultIfEmpty()
                select new { l.Timestamp, l.UserId, e.Name, Device = l.Device!.Name, l.VerifyMode, l.VerifyCode })
            .ToListAsync(ct);
        // Sorting again after the join keeps the list newest-first, with ties broken by badge, so
        // it comes out in the same order every time.
        var recentPunches = raw
            .OrderByDescending(r => r.Timestamp)
            .ThenBy(r => r.UserId)
            .Select(r => new RecentPunch(
                r.Timestamp, r.UserId, r.Name, r.Device, r.VerifyMode, r.VerifyCode))
            .ToList();

        // Per-device punches/people in one GROUP BY, joined to the device list
        // client-side.
        var perDevice = await logs
            .GroupBy(l => l.DeviceId)
            .Select(g => new { DeviceId = g.Key, Punches = g.Count(),
                People = g.Select(x => x.UserId).Distinct().Count() })
            .ToListAsync(ct);
        var devices = (await db.Devices.OrderBy(d => d.Name).ToListAsync(ct))
            .Select(d =>
            {
                // A device with no punches today gets no group, so its counts default to zero.
                var counts = perDevice.FirstOrDefault(x => x.DeviceId == d.Id);
                return new DeviceToday(
                    d.Id, d.Name, d.Host, d.Port,
                    counts?.Punches ?? 0,
                    counts?.People ?? 0,
                    d.LastSyncUtc)
                { IsPush = d.IsPush, LastSeenUtc = d.LastSeenUtc };
            })
            .ToList();

        return new TodayResult(DateOnly.FromDateTime(start), active.Count,
            presentIds.Count, punchesToday, recentPunches, devices, absent);
    }

    /// <summary>True when something answers on the device's TCP port within
    /// <paramref name="timeout"/>. Never throws — it's a health light.
    /// </summary>
    public static async Task<bool> IsOnlineAsync(
        string host, int port, TimeSpan timeout, CancellationToken ct = default)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            // A timeout, a refused connection or caller cancellation all throw here and end up as
            // false.
            await tcp.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
