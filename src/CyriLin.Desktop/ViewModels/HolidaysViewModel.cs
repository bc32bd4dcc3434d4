/*
 * Manages the holidays of one year: LoadAsync fills Rows with that year's holidays and rebuilds
 * the Years options. The commands save, delete or bulk-add holidays, each through a fresh
 * DbContext, and then reload. Changing Year triggers a reload. Selecting a row copies it into
 * EditDate and EditName, which SaveAsync reads back. Each successful change writes an audit entry
 * from the status message and awaits the Changed subscribers.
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

/// <summary>
/// Fila de feriado en la lista.  Lang records the language the row was built in,
/// so rows built after a language change are not equal to the old ones.
/// </summary>
public sealed record HolidayRow(int Id, DateOnly Date, string Name)
{
    public string Lang { get; init; } = L.Language;

    public string DateText => Date.ToString("yyyy-MM-dd");
    /// <summary>
    /// The "dddd" format gives the weekday name in the current culture.
    /// </summary>
    public string DayName => Date.ToDateTime(TimeOnly.MinValue).ToString("dddd");
}

/// <summary>Administración de feriados.</summary>
public partial class HolidaysViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> db;
    private readonly StatusViewModel status;
    /// <summary>
    /// Called with a title, a message and the button text. Returns true to go ahead with the
    /// action.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> confirm;

    public ObservableCollection<HolidayRow> Rows { get; } = [];

    public ObservableCollection<int> Years { get; } = [];

    public string AddYearText => L.F("Cargar feriados de El Salvador {0}", Year);

    public event Func<Task>? Changed;

    public HolidaysViewModel(
        IDbContextFactory<CyriLinDbContext> db,
        StatusViewModel status,
        Func<string, string, string, Task<bool>> confirm)
    {
        this.db = db;
        this.status = status;
        this.confirm = confirm;
    }

    public async Task LoadAsync()
    {
        await using var ctx = await db.CreateDbContextAsync();

        // Both bounds are inclusive, so the range covers the whole calendar year.
        var from = new DateOnly(Year, 1, 1);
        var to = new DateOnly(Year, 12, 31);
        var list = await ctx.Holidays.AsNoTracking()
            .Where(h => h.Date >= from && h.Date <= to)
            .OrderBy(h => h.Date)
            .ToListAsync();

        // Years with holidays, the current year, the next one and the one being viewed.
        var existing = await ctx.Holidays.Select(h => h.Date.Year).Distinct().ToListAsync();
        // Example: existing years {2023, 2025}, today in 2025 and Year 2023 give [2023, 2025,
        // 2026].
        List<int> options = [.. existing.Concat([DateTime.Today.Year, DateTime.Today.Year + 1, Year]).Distinct().Order()];
        // Leaves the bound collection untouched when the options have not changed.
        if (!options.SequenceEqual(Years))
        {
            Years.Clear();
            foreach (var y in options) Years.Add(y);
        }

        // Selection is kept by Id across the reload. If that holiday is no longer in the year,
        // Selected becomes null.
        var sel = Selected?.Id;
        Rows.Clear();
        foreach (var h in list) Rows.Add(new(h.Id, h.Date, h.Name));
        Selected = Rows.FirstOrDefault(r => r.Id == sel);
    }

    /// <summary>
    /// The reload is not awaited, so the setter returns before Rows are refreshed.
    /// </summary>
    partial void OnYearChanged(int value) => _ = LoadAsync();

    partial void OnSelectedChanged(HolidayRow? value)
    {
        // Clearing the selection leaves the editor fields as they are. New resets them separately.
        if (value is null) return;
        EditDate = value.Date.ToDateTime(TimeOnly.MinValue);
        EditName = value.Name;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AddYearText))]
    private int _year = DateTime.Today.Year;

    [ObservableProperty] private HolidayRow? _selected;
    [ObservableProperty] private DateTime? _editDate = DateTime.Today;
    [ObservableProperty] private string _editName = "";

    [RelayCommand]
    private void New()
    {
        Selected = null;
        EditName = "";
        // Defaults to the first day of the current month in the viewed year. For example, in March
        // with Year 2027 this gives 2027-03-01.
        EditDate = new DateTime(Year, DateTime.Today.Month, 1);
    }

    [RelayCommand]
    private Task SaveAsync() => status.RunAsync(async () =>
    {
        // Id 0 marks a new holiday. Any other Id updates the selected one.
        var h = new Holiday
        {
            Id = Selected?.Id ?? 0,
            Date = DateOnly.FromDateTime(EditDate ?? DateTime.Today),
            Name = string.Join(' ', EditName.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
        };
        var error = CalendarRules.Validate(h);
        if (error is not null) { status.Error(error); return; }

        await using var ctx = await db.CreateDbContextAsync();
        // The Id filter lets a holiday be saved again on its own date while blocking a second
        // holiday on that date.
        if (await ctx.Holidays.AnyAsync(x => x.Date == h.Date && x.Id != h.Id))
        {
            status.Error(L.F("Ya hay un feriado el {0:yyyy-MM-dd}.", h.Date.ToDateTime(TimeOnly.MinValue)));
            return;
        }
        if (h.Id == 0) ctx.Holidays.Add(h);
        else ctx.Holidays.Update(h);
        await ctx.SaveChangesAsync();

        // Jumps to the saved holiday's year. The explicit await makes sure Rows are loaded before
        // the saved row is reselected.
        Year = h.Date.Year;
        await LoadAsync();
        Selected = Rows.FirstOrDefault(r => r.Id == h.Id);
        status.Info(L.F("Feriado \"{0}\" guardado.", h.Name));
        // The audit text is the status message set just above.
        await Audit.WriteAsync(db, "HolidaySave", status.Message);
        if (Changed is not null) await Changed();
    });

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Captures the row before the dialog, so a later selection change cannot alter what is
        // deleted.
        if (Selected is not { } row) return;
        if (!await confirm(L.T("Eliminar feriado"), L.F("¿Eliminar el feriado \"{0}\" del {1}?", row.Name, row.DateText), L.T("Eliminar")))
            return;

        await status.RunAsync(async () =>
        {
            await using var ctx = await db.CreateDbContextAsync();
            var entity = await ctx.Holidays.FindAsync(row.Id);
            // If the holiday is already gone, the save is a no-op and the list still reloads.
            if (entity is not null) ctx.Holidays.Remove(entity);
            await ctx.SaveChangesAsync();
            New();
            await LoadAsync();
            status.Info(L.T("Feriado eliminado."));
            await Audit.WriteAsync(db, "HolidayDelete", status.Message);
            if (Changed is not null) await Changed();
        });
    }

    [RelayCommand]
    private Task AddYearAsync() => status.RunAsync(async () =>
    {
        await using var ctx = await db.CreateDbContextAsync();
        // Returns how many holidays were added. 0 means the year was already loaded.
        var added = await ElSalvadorHolidays.AddYearAsync(ctx, Year);
        await LoadAsync();
        status.Info(added == 0
            ? L.F("Los feriados de {0} ya estaban cargados.", Year)
            : L.F("Se agregaron {0} feriado(s) de {1}. Revíselos: son valores sugeridos y editables.", added, Year));
        if (Changed is not null) await Changed();
    });
}
