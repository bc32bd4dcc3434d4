/*
 * Keeps employees and their biometric templates in step between the database and the clocks. Each
 * operation reads rows through the DbContext, connects to clocks through the connector, gets an
 * enrollment adapter for each connection from the registry, and records each outcome as an
 * EnrollmentOperation row. Work on several clocks goes through ForEachDeviceAsync, which visits
 * clocks in Id order and turns a clock's failure into a result rather than stopping; only
 * cancellation escapes it. Database changes are saved step by step, so earlier steps persist if a
 * later one throws. A null device list means every active clock.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Data;

namespace CyriLin.Enrollment.Services;

public sealed class EnrollmentService
{
    private readonly DbContext _db;
    private readonly IDeviceConnector _connector;
    private readonly EnrollmentAdapterRegistry _adapters;

    public EnrollmentService(DbContext db, IDeviceConnector connector, EnrollmentAdapterRegistry adapters)
    {
        _db = db;
        _connector = connector;
        _adapters = adapters;
    }

    /// <summary>
    /// Escribe el USUARIO COMPLETO en un reloj y enrola allí la biometría. Si la
    /// captura tiene éxito y trae plantilla, se guarda en la base y, si se indica,
    /// el empleado se propaga después a los DEMÁS relojes activos.
    /// </summary>
    public async Task<EnrollOutcome> EnrollOnDeviceAsync(
        string userId,
        int deviceId,
        BiometricType type,
        int index,
        IProgress<EnrollProgress>? progress = null,
        bool propagate = true,
        CancellationToken ct = default)
    {
        // Throws if the employee is missing, before any clock is contacted.
        var emp = await FindEmployeeAsync(userId, ct);
        // Throws if no device row has this id.
        var dev = await _db.Set<Device>().FindAsync([deviceId], ct)
            ?? throw new InvalidOperationException(L.F("Reloj {0} no existe.", deviceId));

        EnrollOutcome outcome;
        // The connection is disposed when this block ends, which is before the template is saved
        // and before other clocks are contacted for propagation.
        await using (var conn = await _connector.ConnectAsync(dev, ct))
        {
            var e = _adapters.For(conn);
            // The full user record is written before capture, so the clock holds the current name,
            // privilege, card and password when the biometric is enrolled.
            await e.UpsertUserAsync(ToEnrollmentUser(emp), ct);

            outcome = await e.EnrollOnDeviceAsync(userId, type, index, progress, ct);
            // A DeviceUser row is created or refreshed only when enrollment succeeds.
            if (outcome.Success)
                await TouchDeviceUserAsync(dev.Id, userId, ct);
        }
        // The template is saved with this clock as its source. A success that returns no template
        // stores nothing and skips propagation.
        if (outcome is { Success: true, Template: not null })
            await SaveTemplateAsync(outcome.Template, dev.Id, ct);

        // Logged whether or not enrollment succeeded. For a fingerprint the action is
        // "EnrollFingerprint".
        await LogAsync(dev.Id, userId, $"Enroll{type}", outcome.Success, outcome.Message, ct);

        if (outcome is { Success: true, Template: not null } && propagate)
        {
            // The source clock is left out of the push. The push report is discarded, so failures
            // on other clocks show up only in the operation log.
            var others = (await ActiveDeviceIdsAsync(ct)).Where(id => id != deviceId).ToList();
            await PushUserAsync(userId, others, ct);
        }

        return outcome;
    }

    /// <summary>
    /// Guarda en la base de datos una huella capturada con un LECTOR USB. Si se
    /// indica, el empleado se envía después a los relojes activos con
    /// <see cref="PushUserAsync"/>.
    /// </summary>
    public async Task<OperationReport?> SaveCapturedFingerAsync(
        BiometricTemplate template,
        bool propagate,
        CancellationToken ct = default)
    {
        // Called only to confirm that the employee exists, so an unknown user throws before
        // anything is saved.
        await FindEmployeeAsync(template.UserId, ct);
        // A null source device marks a template that came from a USB reader rather than a clock.
        await SaveTemplateAsync(template, sourceDeviceId: null, ct);
        await LogAsync(null, template.UserId, "EnrollUsb", true,
            L.F("huella {0} capturada con lector USB", template.Index), ct);

        if (!propagate)
        {
            // Null, not an empty report, tells the caller that no push was attempted.
            return null;
        }

        // A null device list sends the user to every active clock.
        return await PushUserAsync(template.UserId, null, ct);
    }

    /// <summary>Guarda una plantilla en la base de datos (upsert por usuario+tipo+índice+formato).</summary>
    public async Task SaveTemplateAsync(
        BiometricTemplate template,
        int? sourceDeviceId,
        CancellationToken ct = default)
    {
        // The row key is user, type, index and format, so the same finger in another format is
        // stored as a separate row.
        var existing = await _db.Set<StoredTemplate>().FirstOrDefaultAsync(
            x => x.UserId == template.UserId && x.Type == template.Type &&
                 x.Index == template.Index && x.Format == template.Format, ct);
        // A new row is added only when none matches. The assignments below then overwrite the
        // fields on either the new row or the existing one.
        existing ??= _db.Set<StoredTemplate>().Add(new StoredTemplate
        {
            UserId = template.UserId,
            Type = template.Type,
            Index = template.Index,
            Format = template.Format
        }).Entity;
        existing.Data = template.Data;
        existing.IsDuress = template.IsDuress;
        existing.SourceDeviceId = sourceDeviceId;
        existing.UpdatedUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Empuja a los relojes el empleado con TODAS sus biometrías de la base.
    /// Primero crea el usuario y luego sube las plantillas compatibles.
    /// </summary>
    public async Task<OperationReport> PushUserAsync(
        string userId,
        IReadOnlyList<int>? deviceIds = null,
        CancellationToken ct = default)
    {
        var emp = await FindEmployeeAsync(userId, ct);
        // The requested clocks, or every active clock when none are given, pass through
        // DeviceTargets.Filter for this user before any connection is made.
        var deviceTargets = await DeviceTargets.LoadAsync(_db, ct);
        deviceIds = deviceTargets.Filter(userId, deviceIds ?? await ActiveDeviceIdsAsync(ct));
        // The templates are loaded once and reused for every clock.
        var templates = await _db.Set<StoredTemplate>()
            .Where(t => t.UserId == userId)
            .ToListAsync(ct);

        return await ForEachDeviceAsync(deviceIds, "PushUser", userId, async (dev, e) =>
        {
            await e.UpsertUserAsync(ToEnrollmentUser(emp), ct);
            // Each clock receives only the templates its capabilities accept, so two clocks can
            // receive different subsets.
            var compatibleTemplates = Compatible(templates, e.Capabilities);
            await e.UploadTemplatesAsync(compatibleTemplates, ct);
            await TouchDeviceUserAsync(dev.Id, userId, ct);
            // WhyNot returns null for an accepted template. OfType drops those nulls and Distinct
            // merges repeated reasons. For example, three templates with one accepted and two
            // rejected for the same reason give "usuario y 1 plantilla(s) enviados; 2 no enviadas:
            // <reason>".
            var skipped = templates
                .Select(t => e.Capabilities.WhyNot(ToTemplate(t)))
                .OfType<string>().Distinct().ToList();
            var msg = L.F("usuario y {0} plantilla(s) enviados", compatibleTemplates.Count)
                + (skipped.Count > 0
                    ? L.F("; {0} no enviadas: {1}", templates.Count - compatibleTemplates.Count, string.Join("; ", skipped))
                    : "");
            // A card that is not an unsigned 32-bit number, such as "5000000000" (above
            // 4294967295) or non-numeric text, gets a warning on clocks without long-card support.
            // This is only a note in the message: the device result still counts as a success.
            if (!e.Capabilities.LongCards
                && emp.CardNumber is { Length: > 0 } card
                && !uint.TryParse(card, out _))
            {
                msg += L.T("; la tarjeta es de más de 32 bits y este reloj no la admite");
            }
            // This is also a note only. The push still counts as a success.
            if (!e.Capabilities.VerifyPerUser && emp.VerifyMode.HasValue)
            {
                msg += L.T("; este reloj no recibe el modo de verificación por usuario");
            }
            // The message becomes the device's result message and its log entry.
            return msg;
        }, ct);
    }

    /// <summary>
    /// Baja del reloj (borra usuario + todas sus plantillas). Si se actúa sobre todos
    /// los relojes activos, opcionalmente desactiva el empleado y borra sus
    /// plantillas en la base de datos.
    /// </summary>
    public async Task<OperationReport> UnenrollAsync(
        string userId,
        IReadOnlyList<int>? deviceIds = null,
        bool deactivate = true,
        bool deleteTemplates = false,
        CancellationToken ct = default)
    {
        // On each clock the user is deleted, and any DeviceUser row for that clock is removed and
        // saved right away.
        var report = await ForEachDeviceAsync(deviceIds, "Unenroll", userId, async (dev, e) =>
        {
            await e.DeleteUserAsync(userId, ct);
            var du = await _db.Set<DeviceUser>().FirstOrDefaultAsync(
                x => x.DeviceId == dev.Id && x.UserId == userId, ct);
            if (du != null)
            {
                _db.Remove(du);
                await _db.SaveChangesAsync(ct);
            }
            return L.T("usuario borrado del reloj");
        }, ct);

        // The database is changed only when the call covered every active clock. This happens even
        // if some clocks failed. With the defaults the employee is deactivated and the stored
        // templates are kept.
        if (deviceIds == null)
        {
            var emp = await _db.Set<Employee>().FirstOrDefaultAsync(x => x.UserId == userId, ct);
            if (emp != null && deactivate)
            {
                emp.IsActive = false;
                emp.UpdatedUtc = DateTime.UtcNow;
            }
            if (deleteTemplates)
            {
                _db.Set<StoredTemplate>().RemoveRange(
                    _db.Set<StoredTemplate>().Where(t => t.UserId == userId));
            }
            // One save commits both the deactivation and the template removal.
            await _db.SaveChangesAsync(ct);
        }

        return report;
    }

    /// <summary>
    /// BAJA CONSCIENTE del empleado: se borra en los relojes (usuario + plantillas) y,
    /// si todos lo lograron, se ELIMINA de la base de datos (fila Employee, plantillas
    /// guardadas y asignaciones DeviceUser), a diferencia de <see cref="UnenrollAsync"/>
    /// que por defecto solo marca inactivo.
    /// </summary>
    public async Task<OperationReport> DeleteEmployeeAsync(
        string userId,
        CancellationToken ct = default)
    {
        // A null list targets every active clock.
        var report = await ForEachDeviceAsync(null, "DeleteEmployee", userId, async (_, e) =>
        {
            await e.DeleteUserAsync(userId, ct);
            return L.T("usuario borrado del reloj");
        }, ct);

        // If any clock failed, the database is left untouched, so the employee and templates
        // remain available for another attempt.
        if (!report.AllSucceeded)
        {
            return report;
        }

        var emp = await _db.Set<Employee>().FirstOrDefaultAsync(x => x.UserId == userId, ct);
        if (emp != null)
        {
            // Templates, DeviceUser rows and the employee are removed in a single save.
            _db.Set<StoredTemplate>().RemoveRange(
                _db.Set<StoredTemplate>().Where(t => t.UserId == userId));
            _db.Set<DeviceUser>().RemoveRange(
                _db.Set<DeviceUser>().Where(x => x.UserId == userId));
            _db.Remove(emp);
            await _db.SaveChangesAsync(ct);
        }

        // Logged with no device. This also happens when no employee row was found.
        await LogAsync(null, userId, "DeleteEmployee", true, L.T("empleado eliminado de la base"), ct);
        return report;
    }

    /// <summary>
    /// Borra plantillas en los relojes y en la base de datos. La huella y los tipos de
    /// <see cref="EnrollmentCapabilities.WriteTemplates"/> se borran por comando; para
    /// los demás, el usuario se recrea en el reloj sin esa biometría.
    /// </summary>
    public async Task<OperationReport> DeleteTemplatesAsync(
        string userId,
        BiometricType type,
        int? index = null,
        IReadOnlyList<int>? deviceIds = null,
        CancellationToken ct = default)
    {
        var report = await ForEachDeviceAsync(deviceIds, $"Delete{type}", userId, async (_, e) =>
        {
            // Fingerprints are deleted by command on every clock. Other types are deleted by
            // command only when listed in WriteTemplates.
            if (type == BiometricType.Fingerprint || e.Capabilities.WriteTemplates.Contains(type))
            {
                await e.DeleteTemplatesAsync(userId, type, index, ct);
                return L.T("plantilla(s) borradas");
            }
            // Otherwise the user is deleted and recreated, and every stored template of the other
            // types that this clock accepts is uploaded again.
            await e.DeleteUserAsync(userId, ct);
            var emp = await FindEmployeeAsync(userId, ct);
            await e.UpsertUserAsync(ToEnrollmentUser(emp), ct);
            var others = await _db.Set<StoredTemplate>()
                .Where(t => t.UserId == userId && t.Type != type)
                .ToListAsync(ct);
            await e.UploadTemplatesAsync(Compatible(others, e.Capabilities), ct);
            return L.T("usuario recreado sin esa biometría");
        }, ct);

        // The database rows are removed whatever the clocks reported. A null index removes every
        // template of this type; an index of 2 removes only rows with Index 2.
        var rows = await _db.Set<StoredTemplate>()
            .Where(t => t.UserId == userId && t.Type == type
                        && (index == null || t.Index == index))
            .ToListAsync(ct);
        _db.Set<StoredTemplate>().RemoveRange(rows);
        await _db.SaveChangesAsync(ct);
        return report;
    }

    /// <summary>
    /// Copies a stored row into the template record used by the adapters and by the capability
    /// checks.
    /// </summary>
    internal static BiometricTemplate ToTemplate(StoredTemplate t) =>
        new(t.UserId, t.Type, t.Index, t.Format, t.Data, t.IsDuress);

    /// <summary>Plantillas que el reloj acepta.</summary>
    internal static List<BiometricTemplate> Compatible(
        IEnumerable<StoredTemplate> rows,
        EnrollmentCapabilities caps) =>
        rows.Select(ToTemplate).Where(t => caps.WhyNot(t) == null).ToList();

    /// <summary>
    /// An empty password becomes null. A card such as "12345" becomes 12345, while an empty,
    /// non-numeric or over-32-bit card becomes 0 and survives only as trimmed CardText. GroupId is
    /// always null.
    /// </summary>
    internal static EnrollmentUser ToEnrollmentUser(Employee e) =>
        new(e.UserId, e.Name, (int)e.Privilege,
            Password: string.IsNullOrEmpty(e.Password) ? null : e.Password,
            CardNumber: uint.TryParse(e.CardNumber, out var c) ? c : 0L,
            GroupId: null,
            CardText: string.IsNullOrWhiteSpace(e.CardNumber) ? null : e.CardNumber.Trim(),
            VerifyMode: e.VerifyMode);

    /// <summary>
    /// Throws InvalidOperationException with a localized message when no employee has this UserId.
    /// </summary>
    internal async Task<Employee> FindEmployeeAsync(string userId, CancellationToken ct) =>
        await _db.Set<Employee>().FirstOrDefaultAsync(x => x.UserId == userId, ct)
        ?? throw new InvalidOperationException(L.F("El empleado {0} no existe en la base.", userId));

    /// <summary>
    /// Returns the ids of active devices in no specified order.
    /// </summary>
    internal async Task<List<int>> ActiveDeviceIdsAsync(CancellationToken ct) =>
        await _db.Set<Device>().Where(d => d.IsActive).Select(d => d.Id).ToListAsync(ct);

    /// <summary>
    /// Upserts the user-on-clock record and sets LastSeenUtc to now, saving at once.
    /// </summary>
    internal async Task TouchDeviceUserAsync(int deviceId, string userId, CancellationToken ct)
    {
        var du = await _db.Set<DeviceUser>().FirstOrDefaultAsync(
            x => x.DeviceId == deviceId && x.UserId == userId, ct);
        du ??= _db.Set<DeviceUser>().Add(new DeviceUser { DeviceId = deviceId, UserId = userId }).Entity;
        du.LastSeenUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Recibe el avance de cada dispositivo durante una operación.</summary>
    public IDeviceProgress? DeviceProgress { get; set; }

    /// <summary>Ejecuta <paramref name="work"/> en cada dispositivo, recogiendo fallos.</summary>
    internal async Task<OperationReport> ForEachDeviceAsync(
        IReadOnlyList<int>? deviceIds,
        string action,
        string? userId,
        Func<Device, IBiometricEnrollment, Task<string>> work,
        CancellationToken ct)
    {
        // With explicit ids, inactive devices are included too. Ids that match no row are skipped
        // without notice.
        var q = _db.Set<Device>().AsQueryable();
        q = deviceIds == null ? q.Where(d => d.IsActive) : q.Where(d => deviceIds.Contains(d.Id));
        var results = new List<DeviceResult>();
        // Devices are loaded in full and ordered by Id, so the progress positions are stable.
        var devices = await q.OrderBy(d => d.Id).ToListAsync(ct);
        for (var di = 0; di < devices.Count; di++)
        {
            var dev = devices[di];
            // The position is 1-based, for example 2 of 5.
            DeviceProgress?.Starting(dev.Name, di + 1, devices.Count);
            DeviceResult result;
            try
            {
                // The connection is disposed at the end of each iteration. Failures from
                // connecting and from the work are both caught below.
                await using var conn = await _connector.ConnectAsync(dev, ct);
                result = new DeviceResult(dev.Id, dev.Name, true, await work(dev, _adapters.For(conn)));
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the loop. The results collected so far are not returned, and
                // the current device is not logged.
                throw;
            }
            catch (Exception ex)
            {
                // Solo fallos del reloj: nunca abortan el resto de la operación.
                result = new DeviceResult(dev.Id, dev.Name, false, ex.Message);
            }
            results.Add(result);
            DeviceProgress?.Finished(result);
            // Every device visited gets one log row. A failure while logging is not caught and
            // ends the operation.
            await LogAsync(dev.Id, userId, action, result.Success, result.Message, ct);
        }
        return new OperationReport(results);
    }

    internal async Task LogAsync(
        int? deviceId, string? userId, string action, bool ok, string? msg, CancellationToken ct)
    {
        // A message longer than 1000 characters is cut to its first 1000. For example, a
        // 1500-character exception text keeps 1000.
        _db.Set<EnrollmentOperation>().Add(new EnrollmentOperation
        {
            TimestampUtc = DateTime.UtcNow,
            DeviceId = deviceId,
            UserId = userId,
            Action = action,
            Success = ok,
            Message = msg is { Length: > 1000 } ? msg[..1000] : msg
        });
        // Saving here also commits any other pending changes tracked by the context.
        await _db.SaveChangesAsync(ct);
    }
}
