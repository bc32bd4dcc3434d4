using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Localization;
using CyriLin.Data;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Asigna (a varios empleados a la vez) qué relojes los tienen. Los relojes se eligen
/// sueltos o por grupo.
/// </summary>
public class EmployeeDevicesViewModel : ObservableObject
{
    /// <summary>
    /// LoadAsync only appends to these collections, so a second call on the same instance lists
    /// every item twice.
    /// </summary>
    public ObservableCollection<CheckItem> Groups { get; } = new();
    public ObservableCollection<CheckItem> Devices { get; } = new();

    public EmployeeDevicesViewModel(IReadOnlyList<EmployeeRow> employees) => Employees = employees;

    public IReadOnlyList<EmployeeRow> Employees { get; }

    public string Title => Employees.Count == 1
        ? L.F("Relojes de {0} — {1}", Employees[0].UserId, Employees[0].Name)
        : L.F("Relojes de {0} empleados", Employees.Count);

    // Marca, por cada grupo y reloj, si están ligados a todos los empleados
    // seleccionados: los grupos primero, después los relojes activos sueltos.
    public async Task LoadAsync(CyriLinDbContext ctx)
    {
        // Links are read once and matched in memory. An item is ticked only when every selected
        // employee has a link to it. With no employees, All returns true and every item comes out
        // ticked.
        var ids = Employees.Select(e => e.UserId).ToList();

        var current = await ctx.EmployeeDevices.AsNoTracking()
            .Where(x => ids.Contains(x.EmployeeId))
            .ToListAsync();

        var groups = await ctx.DeviceGroups.AsNoTracking().OrderBy(g => g.Name)
            .Select(g => new { g.Id, g.Name, N = g.Members.Count })
            .ToListAsync();

        foreach (var g in groups)
            Groups.Add(new CheckItem(g.Id, g.Name, L.F("{0} reloj(es)", g.N))
            { IsChecked = ids.All(id => current.Any(x => x.EmployeeId == id && x.GroupId == g.Id)) });

        // Inactive clocks are never listed, so CheckedDevices never returns them, even when they
        // are linked.
        var devices = await ctx.Devices.AsNoTracking().Where(d => d.IsActive).OrderBy(d => d.Name).ToListAsync();

        foreach (var d in devices)
            Devices.Add(new CheckItem(d.Id, d.Name, d.Host)
            { IsChecked = ids.All(id => current.Any(x => x.EmployeeId == id && x.DeviceId == d.Id)) });
    }

    public IEnumerable<int> CheckedGroups => Groups.Where(g => g.IsChecked).Select(g => g.Id);
    public IEnumerable<int> CheckedDevices => Devices.Where(d => d.IsChecked).Select(d => d.Id);
}
