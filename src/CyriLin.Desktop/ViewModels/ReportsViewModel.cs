/*
 * Backs a report screen that runs the first-and-last punch report for a date range, an optional
 * clock device and an employee filter, then fills the grid collections and the summary cards.
 * LoadDevicesAsync fills the device picker. SearchAsync runs through Status.RunAsync and caches
 * the result in _last. HasData and ExportAsync both read that cached result, so exporting does
 * nothing until a search has succeeded.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Reports;

namespace CyriLin.Desktop.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;

    /// <summary>
    /// Its null Id means no device filter, and it is always re-added as the first option.
    /// </summary>
    private static readonly DeviceOption AllDevices = new(null, "(Todos los relojes)");

    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private DeviceOption? _selectedDevice;
    [ObservableProperty] private string _employeeFilter;
    [ObservableProperty] private string _summary;
    [ObservableProperty] private string _cardEmployees;
    [ObservableProperty] private string _cardDays;
    [ObservableProperty] private string _cardPunches;
    [ObservableProperty] private string _cardHours;
    [ObservableProperty] private string _cardSingle;

    /// <summary>
    /// This stays null until the first search and is replaced by each later search.
    /// </summary>
    private FirstLastResult? _last;

    public ReportsViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status)
    {
        _db = db;
        Status = status;
        Rows = new ObservableCollection<FirstLastRow>();
        Totals = new ObservableCollection<EmployeeTotal>();
        DeviceOptions = new ObservableCollection<DeviceOption> { AllDevices };
        _from = DateTime.Today.AddDays(-7);
        _to = DateTime.Today;
        _selectedDevice = AllDevices;
        _employeeFilter = "";
        _summary = "";
        _cardEmployees = "0";
        _cardDays = "0";
        _cardPunches = "0";
        _cardHours = "0:00";
        _cardSingle = "0";
    }

    public StatusViewModel Status { get; }

    public ObservableCollection<FirstLastRow> Rows { get; }

    public ObservableCollection<EmployeeTotal> Totals { get; }

    public ObservableCollection<DeviceOption> DeviceOptions { get; }

    public bool HasData => _last?.Rows is { Count: > 0 };

    /// <summary>Loads the device list.</summary>
    public async Task LoadDevicesAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var devices = await ctx.Devices
            .OrderBy(d => d.Name)
            .Select(d => new DeviceOption(d.Id, d.Name))
            .ToListAsync();
        // The selected Id is captured before clearing so the choice survives a reload. If that
        // device is gone, the selection falls back to AllDevices at index 0.
        var selected = SelectedDevice?.Id;
        DeviceOptions.Clear();
        DeviceOptions.Add(AllDevices);
        foreach (var d in devices) DeviceOptions.Add(d);
        SelectedDevice = DeviceOptions.FirstOrDefault(o => o.Id == selected) ?? DeviceOptions[0];
    }

    [RelayCommand]
    public Task SearchAsync() => Status.RunAsync(async () =>
    {
        var from = From ?? DateTime.Today;
        var to = To ?? DateTime.Today;
        // Missing dates default to today, and a reversed range is swapped. For example, from the
        // 10th to the 3rd becomes the 3rd to the 10th.
        if (to < from) (from, to) = (to, from);
        await using var ctx = await _db.CreateDbContextAsync();
        var result = await FirstLastReport.RunAsync(ctx, from, to, SelectedDevice?.Id, EmployeeFilter);
        _last = result;
        Rows.Clear();
        foreach (var r in result.Rows) Rows.Add(r);
        Totals.Clear();
        foreach (var t in result.Totals) Totals.Add(t);
        Summary = L.F("{0:N0} día(s) de {1:N0} empleado(s); {2:N0} con una sola marca (resaltados).",
            result.Rows.Count, result.Totals.Count,
            result.Rows.Count(x => x.IsSingle));
        CardEmployees = result.Totals.Count.ToString("N0");
        CardDays = result.Rows.Count.ToString("N0");
        CardPunches = result.Totals.Sum(x => x.Punches).ToString("N0");
        // The totals are summed as ticks because TimeSpan has no Sum, then the result is formatted
        // by FirstLastReport.Hours.
        CardHours = FirstLastReport.Hours(TimeSpan.FromTicks(result.Totals.Sum(x => x.Total.Ticks)));
        CardSingle = result.Rows.Count(x => x.IsSingle).ToString("N0");
        // HasData is computed from _last and has no backing field, so it must be raised by hand.
        OnPropertyChanged(nameof(HasData));
        Status.Info(L.T("Reporte listo."));
    });

    /// <summary>Writes the last result in the requested format.</summary>
    public async Task ExportAsync(Stream stream, bool excel)
    {
        if (_last is null) return;
        var from = From ?? DateTime.Today;
        var to = To ?? DateTime.Today;
        // The file is written off the calling thread. The stream is left open, so the caller still
        // owns and disposes it.
        await Task.Run(() =>
        {
            if (excel) FirstLastReport.WriteXlsx(stream, _last, from, to);
            else FirstLastReport.WriteCsv(stream, _last);
        });
        Status.Info(L.F("Reporte exportado ({0:N0} filas).", _last.Rows.Count));
    }

    /// <summary>
    /// The extension is appended exactly as given after the two yyyyMMdd stamps, with missing dates
    /// shown as today.
    /// </summary>
    public string SuggestedFileName(string extension)
        => L.F("primero-y-ultimo_{0:yyyyMMdd}_{1:yyyyMMdd}",
            From ?? DateTime.Today, To ?? DateTime.Today) + extension;
}
