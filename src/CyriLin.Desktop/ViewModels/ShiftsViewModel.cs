/*
 * Loads shift templates from the database into display rows, keeps an editor in step with the
 * selected row, and saves, deletes or seeds templates. Each operation opens its own short-lived
 * context from the factory. After writing, it calls LoadAsync to rebuild Rows and then raises
 * Changed. Selecting a row starts a fresh untracked read that replaces the editor, while New
 * clears the selection and installs a blank editor. Save and delete both read Editor.Id, where
 * zero means the shift is not stored yet.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Data;
using CyriLin.Data.Schedules;
using CyriLin.Data.Security;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Pestaña "Turnos": crear, por ejemplo, el turno de 08:00 a 17:00 de lunes a viernes.</summary>
public partial class ShiftsViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;
    /// <summary>
    /// Called with a title, a question and an action word; when it returns false, the delete stops
    /// before touching the database.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> _confirm;

    [ObservableProperty]
    private ShiftRow? _selected;

    [ObservableProperty]
    private ShiftEditor _editor;

    public ShiftsViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status,
        Func<string, string, string, Task<bool>> confirm)
    {
        _db = db;
        _status = status;
        _confirm = confirm;
        Rows = [];
        _editor = new ShiftEditor();
    }

    public ObservableCollection<ShiftRow> Rows { get; }

    public IReadOnlyList<BreakOption> BreakOptions => BreakOption.All;

    public IReadOnlyList<string> Palette => ShiftEditor.Palette;

    /// <summary>Tolerancia (minutos) con la que se crean los turnos nuevos.</summary>
    public int DefaultTolerance { get; set; } = 10;

    /// <summary>Reportado cada vez que cambian los turnos.</summary>
    public event Func<Task>? Changed;

    // Comandos generados por el generador: nombre sin el sufijo Async en el VM.

    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var shifts = await ctx.ShiftTemplates.AsNoTracking()
            .OrderBy(s => s.Start).ThenBy(s => s.Name).ToListAsync();

        // The rows are rebuilt as new objects, so the old selection is remembered by Id and
        // matched again afterwards; if that template is gone, Selected ends up null.
        var selectedId = Selected?.Id;
        Rows.Clear();
        foreach (var shift in shifts)
        {
            Rows.Add(new ShiftRow(
                shift.Id,
                shift.Name,
                ShiftTexts.Hours(shift),
                ShiftTexts.Days(shift.Days),
                ShiftTexts.Break(shift),
                ShiftTexts.Duration(shift.ExpectedWork),
                shift.IsActive,
                shift.Color));
        }
        // Assigning a non-null match fires OnSelectedChanged, which reloads the editor from the
        // database.
        Selected = Rows.FirstOrDefault(r => r.Id == selectedId);
    }

    [RelayCommand]
    private void New()
    {
        // Clearing the selection first is safe because OnSelectedChanged returns early on null and
        // so cannot overwrite the blank editor assigned next.
        Selected = null;
        Editor = new ShiftEditor
        {
            LateTolerance = DefaultTolerance,
            EarlyTolerance = DefaultTolerance,
        };
    }

    [RelayCommand]
    private void PickColor(string color) => Editor.Color = color;

    [RelayCommand]
    private Task CreateSuggestedAsync() => _status.RunAsync(async () =>
    {
        var suggested = new[]
        {
            new ShiftTemplate
            {
                Name = L.T("Diurno L-V"),
                Start = new TimeOnly(8, 0),
                End = new TimeOnly(17, 0),
                BreakMode = BreakMode.Fixed,
                BreakMinutes = 60,
                Days = WorkDays.Monday | WorkDays.Tuesday | WorkDays.Wednesday | WorkDays.Thursday | WorkDays.Friday,
                Color = "#3B82F6",
            },
            new ShiftTemplate
            {
                Name = L.T("Sábado medio día"),
                Start = new TimeOnly(8, 0),
                End = new TimeOnly(12, 0),
                BreakMode = BreakMode.None,
                BreakMinutes = 0,
                Days = WorkDays.Saturday,
                Color = "#14B8A6",
            },
            new ShiftTemplate
            {
                Name = L.T("Nocturno"),
                Start = new TimeOnly(19, 0),
                End = new TimeOnly(2, 0),
                CrossesMidnight = true,
                BreakMode = BreakMode.None,
                BreakMinutes = 0,
                Days = WorkDays.Monday | WorkDays.Tuesday | WorkDays.Wednesday | WorkDays.Thursday | WorkDays.Friday | WorkDays.Saturday,
                Color = "#6366F1",
            },
        };

        await using var ctx = await _db.CreateDbContextAsync();
        // Names are compared ignoring case under the current culture, so a stored "nocturno"
        // blocks "Nocturno". Running this twice adds nothing the second time, and a count of zero
        // selects the "already exist" message.
        var existing = (await ctx.ShiftTemplates.Select(s => s.Name).ToListAsync())
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        var added = suggested.Where(s => !existing.Contains(s.Name)).ToList();
        ctx.ShiftTemplates.AddRange(added);
        await ctx.SaveChangesAsync();

        await LoadAsync();
        _status.Info(added.Count == 0
            ? L.T("Los turnos sugeridos ya existen.")
            : L.F("Se crearon {0} turno(s) sugerido(s). Revíselos y ajústelos a su reglamento.", added.Count));

        if (Changed is not null) await Changed();
    });

    [RelayCommand]
    private Task SaveAsync() => _status.RunAsync(async () =>
    {
        // Checked before ToEntity so that unparsable time text never reaches the conversion.
        if (!Editor.TimesAreValid)
        {
            _status.Error(L.T("Escriba las horas como 07:00 o 19:30 (24 horas)."));
            return;
        }

        var shift = Editor.ToEntity();
        var error = ScheduleRules.Validate(shift);
        if (error is not null)
        {
            _status.Error(error);
            return;
        }

        // The duplicate check runs against the loaded Rows, not the database. It skips the row
        // with the shift's own Id, so saving an unchanged name does not conflict, while a new
        // shift (Id 0) is compared against every row.
        if (Rows.Any(r => r.Id != shift.Id &&
                          string.Equals(r.Name, shift.Name, StringComparison.CurrentCultureIgnoreCase)))
        {
            _status.Error(L.F("Ya existe \"{0}\".", shift.Name));
            return;
        }

        await using var ctx = await _db.CreateDbContextAsync();
        // Id 0 means insert. Otherwise Update attaches the detached entity and marks it modified,
        // so every column is written.
        if (shift.Id == 0)
        {
            ctx.ShiftTemplates.Add(shift);
        }
        else
        {
            ctx.ShiftTemplates.Update(shift);
        }

        await ctx.SaveChangesAsync();

        // After an insert, the key assigned during SaveChangesAsync is copied back, so the next
        // save updates the record instead of inserting it again.
        Editor.Id = shift.Id;
        await LoadAsync();
        Selected = Rows.FirstOrDefault(r => r.Id == shift.Id);
        _status.Info(L.F("Turno \"{0}\" guardado.", shift.Name));
        // The audit text is the status message that was just set, so this call must come after
        // Info.
        await Audit.WriteAsync(_db, "ShiftSave", _status.Message);

        if (Changed is not null) await Changed();
    });

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // An unsaved editor (Id 0) has nothing to delete.
        if (Editor.Id == 0) return;
        // Copied before the confirmation await, so the dialog and the delete use the values from
        // when the command started.
        var id = Editor.Id;
        var name = Editor.Name;

        if (!await _confirm(L.T("Eliminar turno"), L.F("¿Eliminar el turno \"{0}\"?", name), L.T("Eliminar")))
        {
            return;
        }

        await _status.RunAsync(async () =>
        {
            await using var ctx = await _db.CreateDbContextAsync();
            var shift = await ctx.ShiftTemplates.FirstOrDefaultAsync(x => x.Id == id);
            // If the template is already gone, the method returns without a message, a reload or a
            // Changed event.
            if (shift is null) return;

            // Si algo lo usa (asignaciones o rotaciones), no se borra: se desactiva,
            // para que el historial de quién trabajó siga siendo coherente.
            var inUse = await ctx.ScheduleAssignments.AnyAsync(a => a.ShiftTemplateId == id)
                        || await ctx.RotationSlots.AnyAsync(r => r.ShiftTemplateId == id);

            if (inUse)
            {
                shift.IsActive = false;
                _status.Info(L.F("\"{0}\" está en uso (asignaciones o rotaciones): se desactivó en lugar de eliminarlo.", name));
                await Audit.WriteAsync(_db, "ShiftDeactivate", _status.Message);
            }
            else
            {
                ctx.ShiftTemplates.Remove(shift);
                _status.Info(L.F("Turno \"{0}\" eliminado.", name));
                await Audit.WriteAsync(_db, "ShiftDelete", _status.Message);
            }

            // A single save commits either the deactivation flag on the tracked entity or the
            // removal.
            await ctx.SaveChangesAsync();
            // Clearing the selection first means LoadAsync has no Id to restore, so Selected stays
            // null.
            New();
            await LoadAsync();
            if (Changed is not null) await Changed();
        });
    }

    partial void OnSelectedChanged(ShiftRow? value)
    {
        if (value is null) return;
        // The task is not awaited. If the template no longer exists, the editor keeps its previous
        // contents.
        _ = _status.RunAsync(async () =>
        {
            await using var ctx = await _db.CreateDbContextAsync();
            var shift = await ctx.ShiftTemplates.AsNoTracking().FirstOrDefaultAsync(s => s.Id == value.Id);
            if (shift is not null) Editor = ShiftEditor.From(shift);
        });
    }
}
