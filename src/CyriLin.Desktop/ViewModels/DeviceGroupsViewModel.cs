using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Enrollment.Services;

namespace CyriLin.Desktop.ViewModels;

public sealed partial class CheckItem(int id, string name, string? detail = null) : ObservableObject
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public string? Detail { get; } = detail;

    [ObservableProperty] private bool _isChecked;
}

public sealed record GroupRow(int Id, string Name, int Devices)
{
    /// <summary>Lo que se lee en el selector: "Nombre (2 relojes)".</summary>
    public string Text => L.F("{0} ({1} reloj(es))", Name, Devices);
}

/// <summary>
/// Grupos de dispositivos: reúne los relojes que tú eliges. Aquí un grupo
/// se crea, se edita o se borra; asignarle empleados y privilegios se
/// sigue haciendo desde la gente.
/// </summary>
public partial class DeviceGroupsViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;
    private readonly Func<string, string, string, Task<bool>> _confirm;

    public DeviceGroupsViewModel(
        IDbContextFactory<CyriLinDbContext> db,
        StatusViewModel status,
        Func<string, string, string, Task<bool>> confirm)
    {
        _db = db;
        _status = status;
        _confirm = confirm;
        Groups = [];
        Devices = [];
        _editName = "";
    }

    public ObservableCollection<GroupRow> Groups { get; }

    /// <summary>Todos los relojes, marcados los del grupo seleccionado.</summary>
    public ObservableCollection<CheckItem> Devices { get; }

    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [ObservableProperty] private GroupRow? _selected;

    public bool HasSelection => Selected is not null;

    [ObservableProperty] private string _editName;

    /// <summary>Se avisa cuando un grupo se guarda o se elimina.</summary>
    public event Func<Task>? Changed;

    partial void OnSelectedChanged(GroupRow? value)
    {
        // A null selection leaves the name and ticks as they are; New clears them itself.
        if (value is null)
            return;
        EditName = value.Name;
        // This is not awaited, so the ticks appear once the query finishes, after this method has
        // returned.
        _ = MarkMembersAsync(value.Id);
    }

    /// <summary>Recarga la lista de grupos. La llama la página al entrar.</summary>
    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var list = await ctx.DeviceGroups
            .AsNoTracking()
            .OrderBy(g => g.Name)
            .Select(g => new GroupRow(g.Id, g.Name, g.Members.Count))
            .ToListAsync();

        // The rows are rebuilt from the database, so the selection is kept by Id and restored
        // after reloading.
        var sel = Selected?.Id;
        Groups.Clear();
        foreach (var g in list)
            Groups.Add(g);

        Devices.Clear();
        foreach (var d in await ctx.Devices.AsNoTracking().OrderBy(d => d.Name).ToListAsync())
            Devices.Add(new CheckItem(d.Id, d.Name, d.IsActive ? d.Host : L.T("inactivo")));

        // Setting Selected does not notify when the new row equals the old one, so the ticks for
        // that group are reloaded here as well.
        Selected = Groups.FirstOrDefault(g => g.Id == sel);
        // Nada seleccionado: formulario listo para crear uno nuevo.
        if (Selected is null)
            New();
        else
            await MarkMembersAsync(Selected.Id);
    }

    /// <summary>Marca en la lista de relojes los que ya pertenecen al grupo.</summary>
    private async Task MarkMembersAsync(int groupId)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var members = (await ctx.DeviceGroupMembers
            .Where(m => m.GroupId == groupId)
            .Select(m => m.DeviceId)
            .ToListAsync()).ToHashSet();
        foreach (var d in Devices)
            d.IsChecked = members.Contains(d.Id);
    }

    // ---------------------------------------------------------- comandos

    [RelayCommand]
    private void New()
    {
        Selected = null;
        EditName = "";
        foreach (var d in Devices)
            d.IsChecked = false;
    }

    [RelayCommand]
    private Task SaveAsync() => _status.RunAsync(async () =>
    {
        // Collapses runs of spaces and trims the ends, so "  Norte   Sur " is saved as "Norte
        // Sur". Only the space character is treated this way.
        var name = string.Join(' ', EditName.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (name.Length == 0)
        {
            _status.Error(L.T("Escriba el nombre."));
            return;
        }
        // Checks duplicates against the loaded list, ignoring case under the current culture and
        // skipping the group being edited, so renaming a group to its own name is allowed.
        if (Groups.Any(g => g.Id != Selected?.Id
                            && string.Equals(g.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        {
            _status.Error(L.F("Ya existe \"{0}\".", name));
            return;
        }

        await using var ctx = await _db.CreateDbContextAsync();
        var g = Selected is null
            ? new DeviceGroup()
            : await ctx.DeviceGroups.Include(x => x.Members).FirstAsync(x => x.Id == Selected.Id);
        g.Name = name;
        if (Selected is null)
            ctx.DeviceGroups.Add(g);

        // Los miembros se reemplazan enteros: es un conjunto, no pasa
        // nada por tirar unas relaciones y crear otras.
        g.Members.Clear();
        foreach (var d in Devices.Where(d => d.IsChecked))
            g.Members.Add(new DeviceGroupMember { DeviceId = d.Id });
        await ctx.SaveChangesAsync();

        await LoadAsync();
        // The group only has its Id after SaveChangesAsync, so a new group is selected again by
        // that Id once the list is reloaded.
        Selected = Groups.FirstOrDefault(x => x.Id == g.Id);
        _status.Info(L.F("Grupo \"{0}\" guardado con {1} reloj(es).", name, g.Members.Count));
        if (Changed is not null)
            await Changed();
    });

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // The row is kept in a local because New() sets Selected to null before the final message
        // uses the name.
        if (Selected is not { } row)
            return;
        if (!await _confirm(L.T("Eliminar grupo"),
            L.F("¿Eliminar el grupo \"{0}\"? Los empleados asignados solo a este grupo pasarán a ir a todos los relojes.", row.Name),
            L.T("Eliminar")))
            return;

        await _status.RunAsync(async () =>
        {
            await using var ctx = await _db.CreateDbContextAsync();
            // References to the group are cleared before the group itself is removed.
            await DeviceAssignments.RemoveReferencesAsync(ctx, deviceId: null, groupId: row.Id);
            var g = await ctx.DeviceGroups.FindAsync(row.Id);
            if (g is not null)
                ctx.DeviceGroups.Remove(g);
            await ctx.SaveChangesAsync();
            // The selection is cleared first so that the reload does not try to keep the deleted
            // group.
            New();
            await LoadAsync();
            _status.Info(L.F("\"{0}\" eliminado.", row.Name));
            if (Changed is not null)
                await Changed();
        });
    }
}
