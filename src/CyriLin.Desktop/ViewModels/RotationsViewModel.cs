/*
 * Edits rotating shift cycles: a list of saved rotations, an editable sequence of positions that
 * each point at a shift template or a rest day, and a fourteen-day preview. LoadAsync reads
 * templates and rotations through short-lived contexts from the factory, rebuilds Rows, then
 * either starts a blank draft or rebuilds the slot editors. Selecting a row copies that rotation
 * into the editable properties. Slot editors receive UpdatePreview as a callback, and unit or
 * start-date changes also call it; it runs the unsaved draft from ToEntity through
 * ScheduleResolver. Save and delete run inside status.RunAsync, write an audit entry and then
 * raise Changed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Schedules;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Editor de ciclos rotativos: N puestos por ciclo.</summary>
public partial class RotationsViewModel : ObservableObject
{
    /// <summary>
    /// The null id marks a rest position, since ToEntity stores Shift?.Id as the slot's template
    /// id.
    /// </summary>
    public static readonly IdOption Rest = new(null, "(Descanso)");

    private readonly IDbContextFactory<CyriLinDbContext> db;
    private readonly StatusViewModel status;
    /// <summary>
    /// Called as (title, message, button label); DeleteAsync goes ahead only when it returns true.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> confirm;

    public RotationsViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status,
        Func<string, string, string, Task<bool>> confirm)
    {
        this.db = db;
        this.status = status;
        this.confirm = confirm;
    }

    public ObservableCollection<RotationRow> Rows { get; } = [];
    public ObservableCollection<SlotEditor> Slots { get; } = [];
    /// <summary>Vista previa de las próximas dos semanas.</summary>
    public ObservableCollection<string> Preview { get; } = [];

    [ObservableProperty] private RotationRow? selected;
    [ObservableProperty] private int id;
    [ObservableProperty] private string name = "";
    [ObservableProperty] private UnitOption unit = UnitOption.All[0];
    [ObservableProperty] private DateTime? startDate = DateTime.Today;
    [ObservableProperty] private bool isActive = true;

    /// <summary>
    /// Holds only Rest until LoadAsync runs, then Rest plus the active templates; _shifts keeps
    /// every template, inactive ones included, for AddSlot and the preview resolver.
    /// </summary>
    private List<IdOption> _shiftOptions = [Rest];
    private List<ShiftTemplate> _shifts = [];

    public event Func<Task>? Changed;

    public IReadOnlyList<UnitOption> Units => UnitOption.All;

    public async Task LoadAsync()
    {
        await using var ctx = await db.CreateDbContextAsync();
        _shifts = await ctx.ShiftTemplates.AsNoTracking().OrderBy(s => s.Start).ThenBy(s => s.Name)
            .ToListAsync();
        _shiftOptions = [Rest, .. _shifts.Where(s => s.IsActive)
            .Select(s => new IdOption(s.Id, s.Name + " (" + ShiftTexts.Hours(s) + ")"))];
        var rotations = await ctx.ShiftRotations.AsNoTracking().Include(r => r.Slots)
            .OrderBy(r => r.Name).ToListAsync();

        // Captured before Rows is rebuilt so the same rotation can be found again by id among the
        // new row objects.
        var sel = Selected?.Id;
        Rows.Clear();
        foreach (var r in rotations)
            Rows.Add(new RotationRow(r.Id, r.Name, UnitOption.All.First(u => u.Unit == r.Unit).ToString(),
                r.Slots.Count, r.StartDate.ToString("yyyy-MM-dd"), r.IsActive));

        Selected = Rows.FirstOrDefault(r => r.Id == sel);
        // A first load with nothing selected and no slots starts a blank draft; otherwise the
        // current slots are rebuilt against the fresh options so their picks survive.
        if (Selected == null && Slots.Count == 0) New();
        else RebindSlots();
    }

    /// <summary>Reconstruye los editores de celda conservando la elección de cada una.</summary>
    private void RebindSlots()
    {
        // A slot with no choice yields null and comes back as Rest.
        var previous = Slots.Select(s => s.Shift?.Id).ToList();
        Slots.Clear();
        foreach (var id in previous) AddSlot(id);
        UpdatePreview();
    }

    private void AddSlot(int? shiftId)
    {
        var options = _shiftOptions;
        // The extra option is added to this slot's list only and shows the bare name without
        // hours; an id missing from _shifts entirely falls back to Rest.
        if (shiftId is { } id && options.All(o => o.Id != id) && _shifts.FirstOrDefault(s => s.Id == id) is { } extra)
            options = [.. options, new IdOption(extra.Id, extra.Name)];   // turno desactivado, se conserva
        // Position numbers come from the current count, so slots must be appended in sequence
        // order.
        var slot = new SlotEditor(Slots.Count + 1, options, UpdatePreview)
        {
            Shift = options.FirstOrDefault(o => o.Id == shiftId) ?? Rest,
        };
        Slots.Add(slot);
    }

    [RelayCommand]
    private void New()
    {
        Selected = null;
        Id = 0;
        Name = "";
        IsActive = true;
        Unit = UnitOption.All[0];
        // A new draft starts on the first day of the current week as ScheduleResolver.WeekStart
        // computes it, at midnight.
        StartDate = ScheduleResolver.WeekStart(DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue);
        Slots.Clear();
        // A new draft has two positions: the first active template (or Rest when none is active),
        // then Rest, which matches the two-position floor in RemovePosition.
        AddSlot(_shifts.FirstOrDefault(s => s.IsActive)?.Id);
        AddSlot(null);
        UpdatePreview();
    }

    [RelayCommand]
    private void AddPosition()
    {
        // Caps the cycle at 56 positions.
        if (Slots.Count >= 56)
            return;
        AddSlot(null);
        UpdatePreview();
    }

    [RelayCommand]
    private void RemovePosition()
    {
        // Keeps at least two positions; only the last one is ever removed.
        if (Slots.Count <= 2)
            return;
        Slots.RemoveAt(Slots.Count - 1);
        UpdatePreview();
    }

    private ShiftRotation ToEntity() => new()
    {
        Id = Id,
        Name = string.Join(' ', Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
        Unit = Unit.Unit,
        StartDate = DateOnly.FromDateTime(StartDate ?? DateTime.Today),
        IsActive = IsActive,
        Slots = Slots.Select((s, i) => new RotationSlot { Index = i, ShiftTemplateId = s.Shift?.Id }).ToList(),
    };

    private void UpdatePreview()
    {
        Preview.Clear();
        if (Slots.Count == 0)
            return;
        // The resolver gets only the templates, so the preview reflects this draft alone; the
        // window is always today plus thirteen days, whatever StartDate is.
        var resolver = new ScheduleResolver([], _shifts, []);
        var rotation = ToEntity();
        var start = DateOnly.FromDateTime(DateTime.Today);
        for (var i = 0; i < 14; i++)
        {
            var day = start.AddDays(i);
            var shift = resolver.ShiftOn(rotation, day);
            Preview.Add($"{day.ToDateTime(TimeOnly.MinValue):ddd dd/MM}  " +
                        (shift == null ? L.T("Descanso") : $"{shift.Name}  {ShiftTexts.Hours(shift)}"));
        }
    }

    [RelayCommand]
    private Task SaveAsync() => status.RunAsync(async () =>
    {
        var rotation = ToEntity();
        var error = ScheduleRules.Validate(rotation);
        if (error != null)
        {
            status.Error(error);
            return;
        }

        // Name uniqueness is checked only against the loaded Rows, case-insensitively in the
        // current culture, skipping the rotation's own row.
        if (Rows.Any(x => x.Id != rotation.Id
            && string.Equals(x.Name, rotation.Name, StringComparison.CurrentCultureIgnoreCase)))
        {
            status.Error(L.F("Ya existe \"{0}\".", rotation.Name));
            return;
        }

        await using var ctx = await db.CreateDbContextAsync();
        if (rotation.Id == 0)
            ctx.ShiftRotations.Add(rotation);
        else
        {
            // FirstAsync throws if the rotation no longer exists in the database.
            var existing = await ctx.ShiftRotations.Include(x => x.Slots).FirstAsync(x => x.Id == rotation.Id);
            existing.Name = rotation.Name;
            existing.Unit = rotation.Unit;
            existing.StartDate = rotation.StartDate;
            existing.IsActive = rotation.IsActive;
            ctx.RotationSlots.RemoveRange(existing.Slots);   // reemplaza la secuencia completa
            // The removal is saved before the new list is attached, so the old slots are deleted
            // ahead of inserting replacements that reuse the same Index values.
            await ctx.SaveChangesAsync();
            existing.Slots = rotation.Slots;
            rotation = existing;
        }

        await ctx.SaveChangesAsync();
        // Picks up the generated id after a first save.
        Id = rotation.Id;
        await LoadAsync();
        // LoadAsync rebuilt Rows, so the saved rotation is selected from the new rows.
        Selected = Rows.FirstOrDefault(x => x.Id == rotation.Id);
        status.Info(L.F("Rotación \"{0}\" guardada.", rotation.Name));
        // The audit text is the status message set just above.
        await Audit.WriteAsync(db, "RotationSave", status.Message);
        if (Changed != null) await Changed();
    });

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (Id == 0)
            return;
        // Copied before awaiting the dialog, so edits made while it is open do not change which
        // rotation is deleted.
        var id = Id;
        var name = Name;
        if (!await confirm(L.T("Eliminar rotación"), L.F("¿Eliminar la rotación \"{0}\"?", name), L.T("Eliminar")))
            return;
        await status.RunAsync(async () =>
        {
            await using var ctx = await db.CreateDbContextAsync();
            var rotation = await ctx.ShiftRotations.FirstOrDefaultAsync(x => x.Id == id);
            if (rotation != null)
            {
                if (await ctx.ScheduleAssignments.AnyAsync(a => a.RotationId == id))
                {
                    rotation.IsActive = false;   // referenciada por asignaciones: se desactiva en lugar de borrarse
                    status.Info(L.F("\"{0}\" está asignada a empleados o departamentos: se desactivó en lugar " +
                                    "de eliminarla.", name));
                    await Audit.WriteAsync(db, "RotationDeactivate", status.Message);
                }
                else
                {
                    ctx.ShiftRotations.Remove(rotation);
                    status.Info(L.F("Rotación \"{0}\" eliminada.", name));
                    await Audit.WriteAsync(db, "RotationDelete", status.Message);
                }
                await ctx.SaveChangesAsync();
                // New clears the selection and resets the draft first, so the reload keeps that
                // blank draft instead of reselecting the removed or deactivated row.
                New();
                await LoadAsync();
                if (Changed != null) await Changed();
            }
        });
    }

    partial void OnSelectedChanged(RotationRow? value)
    {
        if (value == null)
            return;
        // Not awaited; a null selection, such as the one New sets, returns earlier and leaves the
        // editor unchanged.
        _ = status.RunAsync(async () =>
        {
            await using var ctx = await db.CreateDbContextAsync();
            if (await ctx.ShiftRotations.AsNoTracking().Include(x => x.Slots)
                    .FirstOrDefaultAsync(x => x.Id == value.Id) is not { } r)
                return;
            Id = r.Id;
            Name = r.Name;
            IsActive = r.IsActive;
            Unit = UnitOption.All.First(u => u.Unit == r.Unit);
            StartDate = r.StartDate.ToDateTime(TimeOnly.MinValue);
            Slots.Clear();
            // Sorted by Index because the included collection carries no guaranteed order.
            foreach (var slot in r.Slots.OrderBy(s => s.Index))
                AddSlot(slot.ShiftTemplateId);
            UpdatePreview();
        });
    }

    /// <summary>
    /// Unit and start date refresh the preview; name and active flag do not feed into it.
    /// </summary>
    partial void OnUnitChanged(UnitOption value) => UpdatePreview();
    partial void OnStartDateChanged(DateTime? value) => UpdatePreview();
}
