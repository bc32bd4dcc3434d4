using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Data;

namespace CyriLin.Enrollment.Services;

/// <summary>Resultado por dispositivo de una operación masiva.</summary>
public sealed record DeviceResult(int DeviceId, string DeviceName, bool Success, string Message);

/// <summary>Informe de una operación sobre todos los dispositivos.</summary>
public sealed record OperationReport(IReadOnlyList<DeviceResult> Devices)
{
    /// <summary>
    /// With no devices in the report, this is true.
    /// </summary>
    public bool AllSucceeded => Devices.All(d => d.Success);
    public override string ToString() => string.Join(Environment.NewLine,
        Devices.Select(d => $"{(d.Success ? "OK " : "ERR")} {d.DeviceName}: {d.Message}"));
}

public sealed record SyncOptions
{
    /// <summary>Sincronización con seguimiento: quita de los dispositivos a los inactivos.
    /// Desactívalo para una copia aditiva (no borra nada).</summary>
    public bool RemoveInactiveFromDevices { get; init; } = true;
    /// <summary>
    /// Only renames employees that already exist, and only when the device name is not blank. New
    /// employees always take the device name.
    /// </summary>
    public bool UpdateNamesFromDevice { get; init; }
}

/// <summary>
/// Sincronización GENÉRICA con los dispositivos a través de IBiometricEnrollment +
/// IDeviceConnector: cada driver declara qué plantillas maneja y este servicio
/// traduce usuarios y plantillas entre la máquina y Employee/StoredTemplate.
/// </summary>
public sealed class SyncService(DbContext db, IDeviceConnector connector, EnrollmentAdapterRegistry adapters)
{
    private readonly EnrollmentService _svc = new(db, connector, adapters);

    public IDeviceProgress? DeviceProgress
    {
        get => _svc.DeviceProgress;
        set => _svc.DeviceProgress = value;
    }

    /// <summary>Device → BD: recoge usuarios y plantillas de cada dispositivo.</summary>
    public async Task<OperationReport> PullUsersAndTemplatesAsync(
        IReadOnlyList<int>? deviceIds = null, SyncOptions? options = null, CancellationToken ct = default)
    {
        options ??= new SyncOptions();

        return await _svc.ForEachDeviceAsync(deviceIds, "PullUsers", null, async (dev, e) =>
        {
            var users = await e.GetUsersAsync(ct);
            // This is reloaded for each device, so employees created from an earlier device are
            // matched here and are not added again. The UserId is the key, so a duplicate UserId
            // in the database makes this throw.
            var emps = await db.Set<Employee>().ToDictionaryAsync(x => x.UserId, ct);
            int created = 0, templatesSaved = 0;

            foreach (var u in users)
            {
                if (!emps.TryGetValue(u.UserId, out var emp))
                {
                    emp = new Employee
                    {
                        UserId = u.UserId,
                        Name = u.Name,
                        Privilege = (CyriLin.Core.Abstractions.UserPrivilege)u.Privilege,
                        CardNumber = u.CardNumber == 0 ? null : u.CardNumber.ToString(),
                        Password = u.Password
                    };
                    db.Set<Employee>().Add(emp);
                    // Registering the new employee here means a UserId listed twice by the device
                    // adds it only once.
                    emps[u.UserId] = emp;
                    created++;
                }
                else if (options.UpdateNamesFromDevice && !string.IsNullOrWhiteSpace(u.Name))
                {
                    emp.Name = u.Name;
                    emp.UpdatedUtc = DateTime.UtcNow;
                }
            }
            // Saving here writes the new employees to the database before their device links and
            // templates are written.
            await db.SaveChangesAsync(ct);

            // Todos los usuarios de esta máquina cuentan como sincronizados aunque
            // no tengan plantilla válida.
            foreach (var u in users) await _svc.TouchDeviceUserAsync(dev.Id, u.UserId, ct);

            foreach (var type in e.Capabilities.ReadTemplates)
            {
                var tpls = await e.GetTemplatesAsync(type, ct);
                foreach (var t in tpls)
                {
                    // Sólo plantillas de personas registradas locales y activas.
                    if (!emps.TryGetValue(t.UserId, out var owner) || !owner.IsActive) continue;

                    // A template is matched on UserId, Type, Index and Format. It is saved only
                    // when it is missing or its bytes differ, so the count includes only changes.
                    var stored = await db.Set<StoredTemplate>().AsNoTracking()
                        .FirstOrDefaultAsync(x => x.UserId == t.UserId && x.Type == t.Type
                                               && x.Index == t.Index && x.Format == t.Format, ct);
                    if (stored is null || !stored.Data.AsSpan().SequenceEqual(t.Data))
                    {
                        await _svc.SaveTemplateAsync(t, dev.Id, ct);
                        templatesSaved++;
                    }
                }
            }
            return L.F("{0} usuarios leídos, {1} empleados nuevos, {2} plantillas guardadas",
                users.Count, created, templatesSaved);
        }, ct);
    }

    /// <summary>BD → Device. Cada driver se lleva sólo las plantillas que entiende.</summary>
    public async Task<OperationReport> PushToDevicesAsync(
        IReadOnlyList<int>? deviceIds = null, SyncOptions? options = null,
        CancellationToken ct = default, IProgress<string>? progress = null,
        IReadOnlyCollection<string>? onlyUserIds = null)
    {
        options ??= new SyncOptions();
        // Con una selección de usuarios el push es deliberadamente incremental: nunca se quita nada.
        if (onlyUserIds != null) options = options with { RemoveInactiveFromDevices = false };

        var emps = await db.Set<Employee>().AsNoTracking().ToListAsync(ct);
        if (onlyUserIds != null)
        {
            // Selección parcial por UserId.
            var only = onlyUserIds.ToHashSet();
            emps = emps.Where(e => only.Contains(e.UserId)).ToList();
        }
        // Templates are loaded once for all devices. A UserId with no templates gets an empty
        // sequence from the lookup.
        var templates = (await db.Set<StoredTemplate>().AsNoTracking().ToListAsync(ct))
                        .ToLookup(t => t.UserId);
        var targets = await DeviceTargets.LoadAsync(db, ct);

        return await _svc.ForEachDeviceAsync(deviceIds, "PushUsers", null, async (dev, e) =>
        {
            // This snapshot is taken before any upsert. Removals below check it.
            var onDevice = (await e.GetUsersAsync(ct)).ToDictionary(u => u.UserId);
            int added = 0, removed = 0, tpls = 0, done = 0;
            // Sólo a los que deben estar en esta máquina (o sin regla = todas).
            var active = emps.Where(x => x.IsActive && targets.Allows(x.UserId, dev.Id)).ToList();
            foreach (var emp in active)
            {
                progress?.Report(L.F("{0}: {1} de {2}", dev.Name, ++done, active.Count));
                var desired = EnrollmentService.ToEnrollmentUser(emp);

                // A null password and an empty password count as equal. Only users missing from
                // the device count as added.
                if (!onDevice.TryGetValue(emp.UserId, out var cur)
                    || cur!.Name != desired.Name || cur.Privilege != desired.Privilege
                    || cur.CardNumber != desired.CardNumber
                    || (cur.Password ?? "") != (desired.Password ?? ""))
                { await e.UpsertUserAsync(desired, ct); if (cur is null) added++; }

                // Sólo aquellas plantillas que este driver puede recibir.
                var compatible = EnrollmentService.Compatible(templates[emp.UserId], e.Capabilities);
                // Compatible templates are sent on every push, even if the device already holds
                // them.
                if (compatible.Count > 0)
                {
                    await e.UploadTemplatesAsync(compatible, ct);
                    tpls += compatible.Count;
                }
                await _svc.TouchDeviceUserAsync(dev.Id, emp.UserId, ct);
            }

            // Only inactive employees from the selected set that are on the device are deleted.
            // Device users unknown to the database are never removed.
            if (options.RemoveInactiveFromDevices)
                foreach (var emp in emps.Where(x => !x.IsActive && onDevice.ContainsKey(x.UserId)))
                { await e.DeleteUserAsync(emp.UserId, ct); removed++; }

            return L.F("{0} usuarios nuevos, {1} plantillas enviadas, {2} inactivos quitados",
                added, tpls, removed);
        }, ct);
    }

    /// <summary>Pull completo seguido de push completo.</summary>
    public async Task<OperationReport> SyncAllAsync(SyncOptions? options = null, CancellationToken ct = default)
    {
        // The pull runs first, so the push sends what the devices just reported. The push runs
        // even if the pull failed on a device. The report has one entry per device from each
        // phase.
        var pull = await PullUsersAndTemplatesAsync(null, options, ct);
        var push = await PushToDevicesAsync(null, options, ct);
        return new OperationReport([.. pull.Devices, .. push.Devices]);
    }
}
