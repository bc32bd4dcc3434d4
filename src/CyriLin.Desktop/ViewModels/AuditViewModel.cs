/*
 * Searches the operation log in the database and turns matching entries into translated rows for
 * display and for spreadsheet export. Each time SearchAsync runs, it combines the filters (date
 * range, actor, action, free text, errors only) into one query, then replaces Rows and sets
 * Summary. Edits to Text trigger a search through a debouncer, and a quick range runs one at once.
 * LoadActionsAsync fills Actions with an "all actions" entry at index 0, and the search treats
 * that entry as no action filter. ExportAsync writes whatever Rows currently holds, so the file
 * reflects the last search rather than filters changed since.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Reports;
using CyriLin.Enrollment.Data;

namespace CyriLin.Desktop.ViewModels;

internal static class Labels
{
    /// <summary>
    /// Each listed punch state gets its translated label, and any other value falls back to the
    /// generic label.
    /// </summary>
    public static string State(Core.Abstractions.PunchState s) => s switch
    {
        Core.Abstractions.PunchState.CheckIn => L.T("Entrada"),
        Core.Abstractions.PunchState.CheckOut => L.T("Salida"),
        Core.Abstractions.PunchState.BreakOut => L.T("Salida descanso"),
        Core.Abstractions.PunchState.BreakIn => L.T("Regreso descanso"),
        Core.Abstractions.PunchState.OvertimeIn => L.T("Entrada extra"),
        Core.Abstractions.PunchState.OvertimeOut => L.T("Salida extra"),
        _ => L.T("Marca"),
    };
}
/// <summary>
/// Una fila de la auditoría ya presentable: la hora en la zona del usuario
/// y el quién y el resultado traducidos, para la vista y para el Excel.
/// Guarda el idioma con el que se armó.
/// </summary>
public sealed record AuditRow(
    DateTime TimestampUtc, string? Actor, string Action, string? Employee,
    string? Device, bool Success, string? Message)
{
    /// <summary>
    /// The language is set when the record is created, so a row keeps the language it was built
    /// with even if L.Language changes later.
    /// </summary>
    public string Lang { get; init; } = L.Language;

    /// <summary>
    /// This uses the machine's time zone; for example, a 12:00 UTC entry shows as 06:00 on a
    /// machine at UTC-6.
    /// </summary>
    public string When => TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// A null or empty actor shows as the translated system label.
    /// </summary>
    public string Who => string.IsNullOrEmpty(Actor) ? L.T("(sistema)") : Actor!;
    public string Result => Success ? L.T("Correcto") : L.T("Error");
}

public partial class AuditViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;
    public ObservableCollection<AuditRow> Rows { get; } = new();
    /// <summary>Acciones registradas, tal como se guardan (no se traducen).</summary>
    public ObservableCollection<string> Actions { get; } = new();

    [ObservableProperty] private DateTime? _from = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime? _to = DateTime.Today;
    [ObservableProperty] private string _actor = "";
    [ObservableProperty] private string? _action;
    [ObservableProperty] private string _text = "";
    /// <summary>
    /// The debouncer is created on the first text change and reused for later changes, with 350
    /// passed as its delay.
    /// </summary>
    private Debouncer? _typing;
    [ObservableProperty] private bool _onlyErrors;
    [ObservableProperty] private string _summary = "";

    /// <summary>
    /// This caps the rows loaded per search, and reaching the cap changes Summary to ask for
    /// narrower filters.
    /// </summary>
    public const int MaxRows = 5000;

    partial void OnTextChanged(string value) =>
        (_typing ??= new Debouncer(() => SearchAsync(), 350)).Trigger();

    [RelayCommand]
    private Task QuickRange(string? key)
    {
        var (from, to) = QuickRanges.Of(key, DateTime.Today);
        From = from;
        To = to;
        return SearchAsync();
    }

    public AuditViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status)
    {
        _db = db;
        _status = status;
    }

    public async Task LoadActionsAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var all = await ctx.Operations.AsNoTracking().Select(o => o.Action).Distinct().OrderBy(a => a).ToListAsync();
        // The current choice is kept across a reload if that action still exists; otherwise
        // selection falls back to index 0.
        var keep = Action;
        Actions.Clear();
        Actions.Add(L.T("(Todas las acciones)"));
        foreach (var a in all) Actions.Add(a);
        Action = Actions.Contains(keep ?? "") ? keep! : Actions[0];
    }

    [RelayCommand]
    public Task SearchAsync() => _status.RunAsync(async () =>
    {
        await using var ctx = await _db.CreateDbContextAsync();
        // Both ends are widened to whole local days and then converted to UTC, so To = 10 May
        // gives an exclusive bound of local midnight on 11 May and includes all of 10 May.
        var from = (From ?? DateTime.Today.AddDays(-7)).Date.ToUniversalTime();
        var to = (To ?? DateTime.Today).Date.AddDays(1).ToUniversalTime();
        var q = ctx.Operations.AsNoTracking().Where(o => o.TimestampUtc >= from && o.TimestampUtc < to);
        var who = Actor.Trim();
        if (who.Length > 0) q = q.Where(o => o.Actor != null && o.Actor.Contains(who));
        var action = Action;
        // Index 0 is the "all actions" entry, so selecting it, or having no actions loaded,
        // applies no action filter.
        if (action != null && Actions.Count > 0 && action != Actions[0])
            q = q.Where(o => o.Action == action);

        var text = Text.Trim();
        if (text.Length > 0)
            q = q.Where(o => (o.Message != null && o.Message.Contains(text)) || (o.UserId != null && o.UserId.Contains(text)));
        if (OnlyErrors) q = q.Where(o => !o.Success);

        // Device names are loaded into a map first, and a device id with no entry shows as its
        // number.
        var devices = await ctx.Devices.AsNoTracking().ToDictionaryAsync(d => d.Id, d => d.Name);
        var rows = await q.OrderByDescending(o => o.TimestampUtc).Take(MaxRows).ToListAsync();
        Rows.Clear();
        foreach (var r in rows)
            Rows.Add(new AuditRow(r.TimestampUtc, r.Actor, r.Action, r.UserId,
                r.DeviceId is int d ? devices.GetValueOrDefault(d, d.ToString()) : null,
                r.Success, r.Message));
        // A count equal to MaxRows is treated as cut off, since more matching rows may exist.
        Summary = rows.Count >= MaxRows ? L.F("Se muestran los {0:N0} más recientes; afine los filtros.", MaxRows) : L.F("{0:N0} registro(s).", rows.Count);
    });

    public async Task ExportAsync(Stream stream)
    {
        // A missing date shows as today here, not the seven-day default that the search uses.
        var dates = L.F("Del {0:yyyy-MM-dd} al {1:yyyy-MM-dd}", From ?? DateTime.Today, To ?? DateTime.Today);
        var table = new ReportTable(L.T("Bitácora"), dates,
            new[]
            {
                new ReportColumn(L.T("Fecha y hora"), 120), new ReportColumn(L.T("Usuario"), 90), new ReportColumn(L.T("Acción"), 110),
                new ReportColumn(L.T("Empleado"), 80), new ReportColumn(L.T("Reloj"), 100), new ReportColumn(L.T("Resultado"), 70),
                new ReportColumn(L.T("Detalle"), 320),
            },
            Rows.Select(r => new ReportRow(new[] { r.When, r.Who, r.Action, r.Employee ?? "", r.Device ?? "", r.Result, r.Message ?? "" },
                r.Success ? RowStyle.Normal : RowStyle.Error)).ToList(),
            Summary);
        // The workbook is written on a worker thread, and rows from failed operations get the
        // error style.
        await Task.Run(() => ReportExport.WriteXlsx(stream, table, "Dravonix Biométrico"));
        _status.Info(L.F("Bitácora exportada ({0:N0} filas).", Rows.Count));
    }
}
