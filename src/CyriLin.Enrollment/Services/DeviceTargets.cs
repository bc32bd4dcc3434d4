using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;

namespace CyriLin.Enrollment.Services;

/// <summary>
/// Resolves "where is this employee currently entitled to be enrolled".
///
/// Each employee's permitted set is the union of the devices assigned directly and
/// the devices of the groups assigned to them.
///
/// An employee with NO assignment rows is unrestricted, so the feature is opt-in
/// per employee and existing entries keep working.
/// </summary>
public sealed class DeviceTargets
{
    /// <summary>
    /// Employee id to permitted device ids; an employee absent from the map is unrestricted.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _byEmployee;

    public DeviceTargets(IEnumerable<EmployeeDevice> assignments, IEnumerable<DeviceGroupMember> members)
    {
        // Groups with no members get no entry, so assigning them adds no device.
        var groupToDevices = members
            .GroupBy(m => m.GroupId)
            .ToDictionary(g => g.Key, g => g.Select(m => m.DeviceId).ToList());

        _byEmployee = [];
        foreach (var a in assignments)
        {
            // Any row creates the entry, so an employee whose only group has no members is
            // restricted and allowed on no device.
            if (!_byEmployee.TryGetValue(a.EmployeeId, out var set))
                _byEmployee[a.EmployeeId] = set = [];

            // A row carrying both ids contributes both.
            if (a.DeviceId is { } d) set.Add(d);
            if (a.GroupId is { } g && groupToDevices.TryGetValue(g, out var expanded))
                set.UnionWith(expanded);
        }
    }

    /// <summary>
    /// Reads every employee's rows without tracking, so it reflects saved state, not changes still
    /// pending in db.
    /// </summary>
    public static async Task<DeviceTargets> LoadAsync(DbContext db, CancellationToken ct = default)
    {
        var assignments = await db.Set<EmployeeDevice>().AsNoTracking().ToListAsync(ct);
        var members = await db.Set<DeviceGroupMember>().AsNoTracking().ToListAsync(ct);
        return new DeviceTargets(assignments, members);
    }

    /// <summary>True when the employee has any assignment rows at all.</summary>
    public bool IsRestricted(string employeeId) => _byEmployee.ContainsKey(employeeId);

    /// <summary>
    /// Whether an operation that would add this employee to this device is allowed.
    /// Always true for unrestricted employees, so callers can use it unconditionally.
    /// </summary>
    public bool Allows(string employeeId, int deviceId)
        => !_byEmployee.TryGetValue(employeeId, out var set) || set.Contains(deviceId);

    /// <summary>
    /// Intersects a candidate device list with the employee's permitted set.
    /// </summary>
    public List<int> Filter(string employeeId, IEnumerable<int> deviceIds)
        => [.. deviceIds.Where(d => Allows(employeeId, d))];

    /// <summary>The permitted set, or an empty set when the employee is unrestricted.</summary>
    public IReadOnlySet<int> DevicesOf(string employeeId)
        => _byEmployee.TryGetValue(employeeId, out var set) ? set : [];
}
