using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;

namespace CyriLin.Enrollment.Services;

/// <summary>
/// Atomic assignment sync. Groups are expanded to devices by id before and after
/// the change, and the diff is taken between those two expansions.
/// </summary>
public static class DeviceAssignments
{
    /// <summary>
    /// Sets the complete list of devices this employee must exist on, given a request
    /// shaped as individual devices + groups. Returns the active device ids that were
    /// allowed before the change and are no longer allowed after it.
    /// </summary>
    public static async Task<IReadOnlyList<int>> SetAsync(
        DbContext db, string employeeId,
        IEnumerable<int> deviceIds, IEnumerable<int> groupIds,
        CancellationToken ct = default)
    {
        // Only active devices can be reported as lost.
        var active = await db.Set<Device>().Where(d => d.IsActive).Select(d => d.Id).ToListAsync(ct);
        // Loaded before the rows change. With no prior rows the employee is unrestricted, so
        // oldSet holds every active device: active 1,2,3 and deviceIds [2] returns [1,3].
        var before = await DeviceTargets.LoadAsync(db, ct);
        var oldSet = active.Where(d => before.Allows(employeeId, d)).ToHashSet();

        var set = db.Set<EmployeeDevice>();
        var existing = await set.Where(x => x.EmployeeId == employeeId).ToListAsync(ct);
        set.RemoveRange(existing);
        // Distinct avoids duplicate rows.
        foreach (var d in deviceIds.Distinct())
            set.Add(new EmployeeDevice { EmployeeId = employeeId, DeviceId = d });
        foreach (var g in groupIds.Distinct())
            set.Add(new EmployeeDevice { EmployeeId = employeeId, GroupId = g });
        // Empty deviceIds and groupIds leave no rows, so the employee becomes unrestricted and
        // nothing is reported lost.
        await db.SaveChangesAsync(ct);

        var after = await DeviceTargets.LoadAsync(db, ct);
        return oldSet.Where(d => !after.Allows(employeeId, d)).Order().ToList();
    }

    /// <summary>
    /// Drops the assignment rows pointing at a device or group that is being deleted.
    /// </summary>
    public static async Task RemoveReferencesAsync(DbContext db, int? deviceId = null, int? groupId = null, CancellationToken ct = default)
    {
        var set = db.Set<EmployeeDevice>();
        if (deviceId is { } d)
        {
            var rows = await set.Where(x => x.DeviceId == d).ToListAsync(ct);
            set.RemoveRange(rows);
        }
        if (groupId is { } g)
        {
            var rows = await set.Where(x => x.GroupId == g).ToListAsync(ct);
            set.RemoveRange(rows);
        }
        // Deleting an employee's last rows makes them unrestricted.
        await db.SaveChangesAsync(ct);
    }
}
