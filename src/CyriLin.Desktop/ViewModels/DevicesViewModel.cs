/*
 * View model for a list of clock devices with an editor. It loads devices from the database into
 * Rows and copies the selected one into a new DeviceEditor. Its commands save, delete, test,
 * download from or set the time on the device the editor holds. Each command runs as a delegate
 * passed to a StatusViewModel wrapper, and each database step opens its own short-lived context
 * from the factory. After a save or delete it reloads the list and raises DevicesChanged; after a
 * download it raises Synced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Security;
using CyriLin.Enrollment.Services;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Pestaña «Relojes»: alta, edición, prueba de conexión, descarga manual y restablecer hora.</summary>
public partial class DevicesViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly DriverRegistry _drivers;
    private readonly AttendanceSyncService _sync;
    private readonly StatusViewModel _status;

    public DevicesViewModel(IDbContextFactory<CyriLinDbContext> db, DriverRegistry drivers,
        AttendanceSyncService sync, StatusViewModel status)
    {
        _db = db;
        _drivers = drivers;
        _sync = sync;
        _status = status;
        Rows = [];
        Drivers = drivers.All.ToList();
        // The editor starts on the first registered driver and that driver's default port.
        _editor = NewEditor(drivers);
        _deviceInfo = "";
    }

    public ObservableCollection<DeviceRow> Rows { get; }
    public IReadOnlyList<IBiometricDriver> Drivers { get; }

    [ObservableProperty] private DeviceRow? _selected;
    [ObservableProperty] private DeviceEditor _editor;
    [ObservableProperty] private bool _clearAfterDownload;
    [ObservableProperty] private string _deviceInfo;

    public event Func<Task>? DevicesChanged;
    public event Func<Task>? Synced;

    private static DeviceEditor NewEditor(DriverRegistry drivers)
    {
        // First() throws if the registry has no drivers, so the constructor and New both need at
        // least one.
        var first = drivers.All.First();
        return new DeviceEditor { Driver = first, Port = first.DefaultPort };
    }

    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var list = await ctx.Devices.AsNoTracking().OrderBy(d => d.Name).ToListAsync();
        // The selected id is kept before Rows is cleared so the same device can be selected again.
        // If that device is gone, FirstOrDefault gives null and the selection is cleared.
        var sel = Selected?.Id;
        Rows.Clear();
        foreach (var d in list)
            Rows.Add(new DeviceRow(d.Id, d.Name, d.Vendor, d.Host, d.Port, d.Location, d.Model, d.SerialNumber, d.IsActive, d.LastSyncUtc));
        Selected = Rows.FirstOrDefault(r => r.Id == sel);
    }

    /// <summary>
    /// Runs whenever Selected is assigned. It reloads the device from the database rather than from
    /// the row, because DeviceRow has no CommKey or DriverId. The returned task is discarded, so
    /// the setter returns before Editor is replaced.
    /// </summary>
    partial void OnSelectedChanged(DeviceRow? value)
    {
        DeviceInfo = "";
        if (value is null) return;
        _ = _status.RunAsync(async () =>
        {
            await using var ctx = await _db.CreateDbContextAsync();
            var d = await ctx.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == value.Id);
            if (d is null) return;
            // If the stored DriverId matches no registered driver, the first driver is used
            // instead.
            Editor = new DeviceEditor
            {
                Id = d.Id, Name = d.Name, Host = d.Host, Port = d.Port, CommKey = d.CommKey,
                Location = d.Location, IsActive = d.IsActive,
                Driver = Drivers.FirstOrDefault(x => x.Id == d.DriverId) ?? Drivers[0]
            };
        });
    }

    [RelayCommand]
    private void New()
    {
        // Setting Selected to null makes OnSelectedChanged clear DeviceInfo and stop there.
        Selected = null;
        Editor = NewEditor(_drivers);
        DeviceInfo = "";
    }

    [RelayCommand]
    private Task SaveAsync() => _status.RunAsync(async () =>
    {
        var e = Editor;
        if (string.IsNullOrWhiteSpace(e.Name) || string.IsNullOrWhiteSpace(e.Host))
        {
            _status.Error(L.T("Escriba al menos el nombre y la IP del reloj."));
            return;
        }
        await using var ctx = await _db.CreateDbContextAsync();
        // Id 0 marks a device that is not yet stored. FirstAsync throws if the stored row has
        // since been deleted.
        var d = e.Id == 0 ? new Device() : await ctx.Devices.FirstAsync(x => x.Id == e.Id);
        d.Name = e.Name.Trim();
        d.Host = e.Host.Trim();
        // The port falls back from the editor value, to the driver's default, to 4370. For
        // example, an empty port with a driver whose DefaultPort is 5005 stores 5005.
        d.Port = (int)(e.Port ?? e.Driver?.DefaultPort ?? 4370);
        d.CommKey = (int)(e.CommKey ?? 0);
        d.Location = e.Location;
        d.IsActive = e.IsActive;
        d.DriverId = e.Driver?.Id ?? Drivers[0].Id;
        d.Vendor = e.Driver?.Vendor ?? Drivers[0].Vendor;
        if (e.Id == 0) ctx.Devices.Add(d);
        await ctx.SaveChangesAsync();
        // Writing the generated Id back makes a second save update the row instead of inserting a
        // new one.
        e.Id = d.Id;
        await LoadAsync();
        // For a new device this selects its row, which LoadAsync could not do. The assignment also
        // reloads Editor from the stored values.
        Selected = Rows.FirstOrDefault(r => r.Id == d.Id);
        if (DevicesChanged is not null) await DevicesChanged();
        _status.Info(L.F("Reloj \"{0}\" guardado.", d.Name));
        // The audit text is whatever _status.Message holds after the Info call above.
        await Audit.WriteAsync(_db, "DeviceSave", _status.Message, success: true);
    });

    [RelayCommand]
    private Task DeleteAsync() => _status.RunAsync(async () =>
    {
        if (Editor.Id == 0) return;
        await using var ctx = await _db.CreateDbContextAsync();
        var d = await ctx.Devices.FirstOrDefaultAsync(x => x.Id == Editor.Id);
        if (d is null) return;
        // Si tiene marcas, se desactiva en vez de borrar (así se conserva el historial).
        var tienePunches = await ctx.AttendanceLogs.AnyAsync(a => a.DeviceId == d.Id);
        if (tienePunches)
        {
            d.IsActive = false;
            await ctx.SaveChangesAsync();
            _status.Info(L.F("\"{0}\" tiene marcas guardadas: se desactivó en lugar de eliminarlo.", d.Name));
            await Audit.WriteAsync(_db, "DeviceDeactivate", _status.Message, success: true);
        }
        else
        {
            // Quitar las referencias que lo bloquean antes de borrar.
            await DeviceAssignments.RemoveReferencesAsync(ctx, d.Id, groupId: null);
            // Remove is tracked in the same context as the reference cleanup, so one
            // SaveChangesAsync writes both.
            ctx.Devices.Remove(d);
            await ctx.SaveChangesAsync();
            _status.Info(L.F("Reloj \"{0}\" eliminado.", d.Name));
            await Audit.WriteAsync(_db, "DeviceDelete", _status.Message, success: true);
        }
        // New clears the editor and selection before the reload, so the removed or deactivated
        // device is no longer being edited.
        New();
        await LoadAsync();
        if (DevicesChanged is not null) await DevicesChanged();
    });

    [RelayCommand]
    private Task TestAsync() => _status.RunWithProgressAsync(L.T("Probar conexión"), async o =>
    {
        var e = Editor;
        o.Step(L.F("Probando {0}...", e.Host));
        _status.Info(L.F("Probando {0}...", e.Host));
        // This Device is never added to a context; it only carries the connection settings. Unlike
        // SaveAsync, its port falls back straight to 4370 and skips the driver default.
        var fake = new Device
        {
            Id = e.Id,
            Host = e.Host.Trim(),
            Port = (int)(e.Port ?? 4370),
            CommKey = (int)(e.CommKey ?? 0),
            DriverId = e.Driver?.Id ?? Drivers[0].Id
        };
        var info = await _sync.TestAsync(fake);
        DeviceInfo = L.F("Modelo: {0}   Serie: {1}   Firmware: {2}\nHora del reloj: {3:yyyy-MM-dd HH:mm:ss}   Usuarios: {4}   Huellas: {5}   Rostros: {6}   Marcas: {7}",
            info.Model ?? "?", info.SerialNumber ?? "?", info.Firmware ?? "?", info.DeviceTime,
            info.UserCount, info.FingerprintCount, info.FaceCount, info.AttendanceCount);
        _status.Info(L.T("Conexión correcta."));
        // Uses the host as the label when the name is null or empty.
        o.Ok(L.F("{0}: conexión correcta ({1} usuarios, {2} marcas).",
            e.Name?.Length > 0 ? e.Name : e.Host, info.UserCount, info.AttendanceCount));
        await o.FinishAsync(L.T("Conexión correcta."));
    });

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        // A download needs the stored Id, so an editor that has never been saved is rejected.
        if (Editor.Id == 0)
        {
            _status.Error(L.T("Guarde el reloj antes de descargar."));
            return;
        }
        var nombre = Editor.Name;
        await _status.RunSyncAsync(L.T("Descargar usuarios y marcas"), new[] { nombre }, async (sesion, ct) =>
        {
            sesion.Connecting(nombre, 1, 1);
            var r = await _sync.SyncAsync(Editor.Id, ClearAfterDownload,
                new Progress<string>(m => { _status.Info(m); sesion.Report(nombre, m); }), ct);
            var linea = L.F("{0}: {1} usuarios ({2} nuevos), {3} marcas nuevas de {4} leídas.",
                r.DeviceName, r.UsersRead, r.NewEmployees, r.NewPunches, r.PunchesRead);
            sesion.Done(nombre, r.NewPunches, r.PunchesRead, linea);
            // Reloading refreshes the rows with any device values the download changed.
            await LoadAsync();
            if (Synced is not null) await Synced();
            _status.Info(linea);
            await sesion.FinishAsync(L.T("Descarga completa."));
        });
    }

    [RelayCommand]
    private Task SetTimeAsync() => _status.RunWithProgressAsync(L.T("Ajustar hora del reloj"), async o =>
    {
        var e = Editor;
        o.Step(L.F("Conectando a {0}…", e.Host));
        // A driver instance is made for this call only. await using disposes it even when
        // connecting or setting the time throws.
        await using var dev = _drivers.Get(e.Driver?.Id ?? Drivers[0].Id).Create();
        await dev.ConnectAsync(new(e.Host.Trim(), (int)(e.Port ?? 4370), (int)(e.CommKey ?? 0), DeviceId: e.Id));
        // The clock receives the computer's local time.
        await dev.SetTimeAsync(DateTime.Now);
        await dev.DisconnectAsync();
        // DateTime.Now is read again here, so the time shown can be slightly later than the time
        // sent.
        var msg = L.F("Hora del reloj ajustada a {0:yyyy-MM-dd HH:mm:ss}.", DateTime.Now);
        _status.Info(msg);
        o.Ok(msg);
        await o.FinishAsync(L.T("Listo."));
    });
}
