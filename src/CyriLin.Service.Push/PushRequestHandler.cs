/*
 * Implements the push side of attendance clocks: every public call opens its own database context,
 * records the device through TouchAsync, and then answers a handshake, stores posted options,
 * punches, users and biometric templates, hands out queued commands, or records command results.
 * Commands move from Pending to Sent when delivered. A handshake sets them back to Pending, and
 * they are redelivered once ResendAfter passes without an answer. They end as Done or Failed when
 * the clock reports a result or MaxAttempts runs out. Option reports are stored from any clock,
 * but data and commands only flow for clocks that pass Accepts.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Data;
using CyriLin.Data.Security;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Data;

namespace CyriLin.Service.Push;

/// <summary>
/// Lógica de los dispositivos push: handshake, recepción de datos y
/// entrega de comandos.
/// </summary>
public sealed class PushRequestHandler(IDbContextFactory<CyriLinDbContext> dbFactory,
                                       Data.Automation.SchedulerLog log)
{
    /// <summary>
    /// ReceiveAsync returns this instead of an acknowledgement when a clock fails Accepts, so
    /// nothing of what it sent is stored.
    /// </summary>
    public const string NotApproved = "ERROR: device not approved";

    /// <summary>
    /// Número máximo de comandos que se entregan por petición. El reloj
    /// pide sin parar mientras tenga algo pendiente; devolverlos por
    /// tandas evita una respuesta enorme cuando se han acumulado.
    /// </summary>
    public int MaxCommandsPerRequest { get; init; } = 10;

    /// <summary>Un comando sin respuesta se reenvía pasado este tiempo.</summary>
    public TimeSpan ResendAfter { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Intentos antes de dar un comando por perdido y dejar constancia
    /// en la auditoría.
    /// </summary>
    public int MaxAttempts { get; init; } = 5;

    /// <summary>Huso horario del servidor, a efectos de la hora enviada al reloj.</summary>
    public int TimeZoneHours { get; init; } = (int)Math.Round(
        TimeZoneInfo.Local.BaseUtcOffset.TotalHours);

    /// <summary>
    /// Busca el reloj por su número de serie o lo da de alta pendiente de
    /// aprobar, y actualiza cuándo se vio, su dirección y su información.
    /// </summary>
    private async Task<Device> TouchAsync(CyriLinDbContext db, string sn, string? remoteIp,
                                          string? info, CancellationToken ct)
    {
        // Matching is on the serial number alone, whatever the stored protocol, so a clock already
        // registered for TCP is found here too.
        var device = await db.Devices.FirstOrDefaultAsync(x => x.SerialNumber == sn, ct);

        var now = DateTime.UtcNow;
        if (device is null)
        {
            // New clocks start Pending and inactive, so Accepts rejects them until someone
            // approves and activates them; the host is the caller's address or empty, and the port
            // is 0.
            device = new Device
            {
                Name = $"PUSH {sn}",
                SerialNumber = sn,
                Host = remoteIp ?? "",
                Port = 0,
                DriverId = "zkteco-push",
                Vendor = "ZKTeco",
                Protocol = DeviceProtocol.Push,
                PushStatus = PushApproval.Pending,
                IsActive = false,
                Location = null
            };
            db.Devices.Add(device);
            log.Write($"PUSH: nuevo reloj {sn} desde {remoteIp}, pendiente de aprobar.");
        }
        else if (!device.IsPush && device.PushStatus != PushApproval.Pending)
        {
            // Sólo se respeta como señal real cuando ese reloj nunca se
            // había visto por otra vía.
            if (device.LastSeenUtc is null)
            {
                // A non-push clock that has never been seen is marked Pending. One that was seen
                // some other way keeps its current status.
                device.PushStatus = PushApproval.Pending;
                log.Write($"PUSH: el reloj TCP {device.Name} ({sn}) se conectó por push; pendiente de aprobar.");
            }
        }

        // This runs after the branch above, so that check sees the value from before this contact.
        device.LastSeenUtc = now;
        // Only push clocks take their host from the request, so a TCP clock keeps its configured
        // address.
        if (device.IsPush && !string.IsNullOrWhiteSpace(remoteIp))
            device.Host = remoteIp;
        // Blank info keeps the previous value; longer text is cut, so a 2500-character report
        // keeps its first 2000 characters.
        if (!string.IsNullOrWhiteSpace(info))
            device.PushInfo = info.Length > 2000 ? info[..2000] : info;
        // Saving here stores the touch even when the caller later returns early without saving
        // again.
        await db.SaveChangesAsync(ct);
        return device;
    }

    /// <summary>
    /// Mezcla las opciones que reporta el reloj con las que ya se tenían:
    /// sólo se añade o se actualiza lo que llega. Si cambian, se deja
    /// constancia en el registro del programador.
    /// </summary>
    private void MergeOptions(Device device, IReadOnlyDictionary<string, string> incoming)
    {
        // An empty report leaves the options untouched and writes no log line.
        if (incoming.Count == 0)
            return;

        var before = device.PushOptions;
        device.PushOptions = PushCapabilities.Merge(device.PushOptions, incoming);

        // A log line is written only when the merged value differs from the stored one, so
        // repeated identical reports stay silent.
        if (before != device.PushOptions)
        {
            // The summary is parsed from the full merged set, not just from the incoming keys.
            var caps = PushCapabilities.Parse(device.PushOptions);

            log.Write($"PUSH {device.Name}: funciones del reloj: {caps.Summary}.");
        }
    }

    /// <summary>
    /// Un reloj aceptado y activo. Inactivarlo es además la manera de
    /// detener un reloj en seco sin tener que borrarlo.
    /// </summary>
    private static bool Accepts(Device d) =>
        d.IsPush && d.PushStatus == PushApproval.Approved && d.IsActive;

    /// <summary>
    /// Handshake: el primer GET que hace el reloj al arrancar.
    ///
    /// Devuelve la configuración y los sellos de los datos ya recibidos.
    /// Cuando el reloj se reconecta, los comandos que se le habían enviado
    /// sin respuesta vuelven a quedar pendientes.
    /// </summary>
    public async Task<string> HandshakeAsync(string sn, string? remoteIp,
                                             string? info, CancellationToken ct = default)
    {
        // Each request gets its own short-lived context from the factory, disposed when the method
        // returns.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var device = await TouchAsync(db, sn, remoteIp, info, ct);

        // La versión del firmware está en su propia línea ("pushver=...")
        // y se guarda entre las opciones del reloj.
        var head = PushCapabilities.ParseOptions(info?.Replace("; ", "\n"));
        // Only the firmware version is kept from the handshake info, under the key PushVersion;
        // other fields reach the device only through TouchAsync's PushInfo.
        if (head.TryGetValue("pushver", out var version))
            MergeOptions(device, new Dictionary<string, string> { ["PushVersion"] = version });

        // Every Sent command is reset regardless of its age, so the next GetRequestAsync delivers
        // it again. Attempts is not reset, so these redeliveries still count toward MaxAttempts.
        var recent = await db.PushCommands
            .Where(c => c.DeviceId == device.Id
                     && c.Status == PushCommandStatus.Sent)
            .ToListAsync(ct);
        foreach (var c in recent)
            c.Status = PushCommandStatus.Pending;
        if (recent.Count > 0)
            log.Write($"PUSH {device.Name}: se reconectó; {recent.Count} comando(s) sin respuesta se vuelven a enviar.");

        // This save also persists the PushVersion merge done above.
        await db.SaveChangesAsync(ct);

        // The stamps saved by ReceiveAsync are returned here, telling the clock which ATTLOG and
        // OPERLOG data was already received.
        return PushProtocol.HandshakeResponse(
            sn, device.AttLogStamp, device.OperLogStamp, TimeZoneHours,
            10);
    }

    /// <summary>
    /// Datos que el reloj envía por POST: opciones, marcas de asistencia,
    /// usuarios y plantillas. Los sellos recibidos se guardan en el propio
    /// dispositivo.
    /// </summary>
    public async Task<string> ReceiveAsync(string sn, string? table, string? stamp, string body,
                                           string? remoteIp, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var device = await TouchAsync(db, sn, remoteIp, null, ct);

        // Options are accepted before the approval check, so a pending clock's capabilities are
        // already stored when it is approved.
        if (string.Equals(table, "options", StringComparison.OrdinalIgnoreCase))
        {
            MergeOptions(device, PushProtocol.ParseOptions(body));
            await db.SaveChangesAsync(ct);
            return "OK";
        }

        // Every other table needs an approved, active clock; the touch was already saved inside
        // TouchAsync.
        if (!Accepts(device))
            return NotApproved;

        // The license is checked only after approval; when it fails, the body is discarded and an
        // error string is returned.
        if (!Data.Licensing.LicenseGate.IsAllowed())
            return "ERROR: licencia";

        int count;
        // The table name is matched regardless of case. A null or unknown table falls through to a
        // plain "OK" and its body is discarded.
        switch (table?.ToUpperInvariant())
        {
            case "ATTLOG":
                count = await SavePunchesAsync(db, device, body, ct);
                // A blank stamp keeps the previous one; the save below stores the punches, the
                // stamp and the sync time together.
                if (!string.IsNullOrWhiteSpace(stamp))
                    device.AttLogStamp = stamp;
                device.LastSyncUtc = DateTime.UtcNow;
                await db.SaveChangesAsync(ct);
                return $"OK: {count}";

            case "OPERLOG":
            case "BIODATA":
            case "USERPIC":
            case "USERINFO":
            case "BIOPHOTO":
            case "USER":
            case "FINGERTMP":
                // The table is non-null here because it matched a case, and it is passed to the
                // parser with its original casing.
                count = await SaveUsersAndTemplatesAsync(db, device, body, table!, ct);
                // Of all these tables, only OPERLOG stores its stamp on the device; stamps from
                // the others are ignored.
                if (table!.Equals("OPERLOG", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(stamp))
                    device.OperLogStamp = stamp;
                await db.SaveChangesAsync(ct);
                return $"OK: {count}";
        }

        return "OK";
    }

    /// <summary>
    /// Guarda las marcas de asistencia recibidas sin repetir las que ya
    /// estaban en la base de datos. Devuelve el número de líneas recibidas.
    /// </summary>
    private async Task<int> SavePunchesAsync(CyriLinDbContext db,
                                             Device d, string body, CancellationToken ct)
    {
        var punches = PushProtocol.ParseAttLog(body);
        // An empty or unparseable body returns 0 without querying the database.
        if (punches.Count == 0)
            return 0;

        // Un reloj puede reenviar registros ya importados: se comparan con
        // lo guardado desde la marca más antigua de este lote.
        var min = punches.Min(p => p.Timestamp);
        // Only this clock's rows from the earliest timestamp onward are loaded. For a batch with
        // punches at 08:00 and 09:15, rows at or after 08:00 are fetched.
        var existing = await db.AttendanceLogs
            .Where(a => a.DeviceId == d.Id && a.Timestamp >= min)
            .Select(a => new { a.UserId, a.Timestamp })
            .ToListAsync(ct);
        // Duplicates are keyed by user and timestamp within this clock only, so the same punch
        // from another clock is stored again.
        var seen = existing.Select(a => (a.UserId, a.Timestamp)).ToHashSet();

        // El mismo conjunto descarta también las repeticiones dentro del lote.
        var now = DateTime.UtcNow;
        var added = 0;
        foreach (var p in punches)
        {
            // Las fracciones de segundo se descartan.
            var ts = new DateTime(p.Timestamp.Ticks - (p.Timestamp.Ticks % TimeSpan.TicksPerSecond));
            // HashSet.Add returns false for a known pair, which skips both stored punches and
            // repeats inside this batch.
            if (!seen.Add((p.UserId, ts)))
                continue;
            db.AttendanceLogs.Add(new AttendanceLog
            {
                DeviceId = d.Id,
                UserId = p.UserId,
                Timestamp = ts,
                VerifyMode = p.VerifyMode,
                VerifyCode = p.RawVerifyCode,
                State = p.State,
                WorkCode = p.WorkCode,
                DownloadedUtc = now
            });
            added++;
        }
        if (added > 0)
            log.Write($"PUSH {d.Name}: {added} marca(s) nueva(s) de {punches.Count}.");
        // The count of parsed lines is returned, not the number added, so "OK: n" covers
        // duplicates too; the log above reports only new punches.
        return punches.Count;
    }

    /// <summary>
    /// Guarda los usuarios y las plantillas biométricas de una tabla: en el
    /// protocolo push los datos biométricos no viajan en un comando aparte
    /// sino en las propias tablas. Devuelve cuántos elementos se recibieron.
    /// </summary>
    private async Task<int> SaveUsersAndTemplatesAsync(
        CyriLinDbContext db, Device d, string body, string table, CancellationToken ct)
    {
        // The parser splits the body by table into user rows and template rows.
        var (users, templates) = PushProtocol.ParseUsersAndTemplates(body, table);
        var now = DateTime.UtcNow;

        // PINs from users and templates are combined and deduplicated so that one query each loads
        // employees and this clock's DeviceUser rows.
        var pins = users.Select(u => u.Pin)
            .Concat(templates.Select(t => t.Pin))
            .Distinct().ToList();
        var employees = await db.Employees
            .Where(e => pins.Contains(e.UserId))
            .ToDictionaryAsync(e => e.UserId, ct);

        var known = await db.DeviceUsers
            .Where(x => x.DeviceId == d.Id && pins.Contains(x.UserId))
            .ToDictionaryAsync(x => x.UserId, ct);

        foreach (var u in users)
        {
            // A new employee gets the "NN-<pin>" placeholder when the clock sends no name, and a
            // Verify of 0 or less is stored as null.
            if (!employees.TryGetValue(u.Pin, out var emp))
            {
                // Sin nombre en el reloj, la ficha se reconoce por "NN-<pin>".
                emp = new Employee
                {
                    UserId = u.Pin,
                    Name = u.Name.Length > 0 ? u.Name : $"NN-{u.Pin}",
                    Privilege = (UserPrivilege)u.Privilege,
                    CardNumber = u.Card,
                    Password = u.Password,
                    VerifyMode = u.Verify > 0 ? u.Verify : null
                };
                db.Employees.Add(emp);
                employees[u.Pin] = emp;          // las plantillas de abajo se valen del mismo objeto
            }
            else
            {
                // An existing employee only has gaps filled: the name is replaced only while it is
                // still a placeholder, and the card only while it is empty, so edits made
                // elsewhere survive.
                if (emp.Name.StartsWith("NN-", StringComparison.Ordinal) && u.Name.Length > 0)
                {
                    emp.Name = u.Name;
                    emp.UpdatedUtc = now;
                }
                if (string.IsNullOrWhiteSpace(emp.CardNumber) && u.Card is not null)
                {
                    emp.CardNumber = u.Card;
                    emp.UpdatedUtc = now;
                }
            }

            // Adding new rows to known as well means a user repeated in the same body updates the
            // row already created instead of adding a second one.
            if (known.TryGetValue(u.Pin, out var du))
            {
                du.LastSeenUtc = now;
            }
            else
            {
                du = new DeviceUser
                {
                    DeviceId = d.Id,
                    UserId = u.Pin,
                    LastSeenUtc = now
                };
                known[u.Pin] = du;
                db.DeviceUsers.Add(du);
            }
        }

        // Cada plantilla se guarda con su tipo y su formato; si ya existe
        // una igual se actualiza.
        foreach (var t in templates.Where(t => t.Valid && t.Data.Length > 0))
        {
            // A template whose PIN has no employee creates a placeholder employee; a later USER
            // line can then replace its name through the check above.
            if (!employees.ContainsKey(t.Pin))
            {
                var ghost = new Employee { UserId = t.Pin, Name = $"NN-{t.Pin}" };
                db.Employees.Add(ghost);
                employees[t.Pin] = ghost;        // si hay huella Y foto del mismo PIN no se añaden dos veces
            }

            byte[] data;
            // Data that is not valid Base64 skips just this template; the rest of the body is
            // still processed.
            try { data = Convert.FromBase64String(t.Data); }
            catch (FormatException) { continue; }

            (BiometricType type, string format) = t.Kind switch
            {
                "FP" => (BiometricType.Fingerprint, "zkteco/finger"),
                "FACE" => (BiometricType.Face, PushFormats.BioData(PushCapabilities.TypeFaceNir, 0)),
                "BIOPHOTO" => (BiometricType.Face, "zkteco/biophoto"),
                "USERPIC" => (BiometricType.Face, "zkteco/userpic"),
                _ => t.Type == PushCapabilities.TypeFinger && t.MajorVersion <= 10
                    ? (BiometricType.Fingerprint, "zkteco/finger")
                    : (PushFormats.TypeOf(t.Type), PushFormats.BioData(t.Type, t.MajorVersion))
            };
            // The kind picks type and format. FP, BIOPHOTO and USERPIC map to fixed formats, and
            // FACE maps to the NIR face format. Anything else maps a finger type up to major
            // version 10 to the plain finger format, and derives both from type and version
            // otherwise. The lookup then runs one query per template.
            var existing = await db.Set<StoredTemplate>().FirstOrDefaultAsync(
                x => x.UserId == t.Pin && x.Type == type
                  && x.Index == t.Index && x.Format == format, ct);
            // An existing match has its data, duress flag, time and source clock overwritten, so
            // the last clock to upload a template wins.
            if (existing is null)
                db.Set<StoredTemplate>().Add(new StoredTemplate
                {
                    UserId = t.Pin, Type = type, Index = t.Index, Format = format,
                    Data = data, IsDuress = t.Duress, SourceDeviceId = d.Id, UpdatedUtc = now
                });
            else
            {
                existing.Data = data;
                existing.IsDuress = t.Duress;
                existing.UpdatedUtc = now;
                existing.SourceDeviceId = d.Id;
            }
        }

        if (users.Count + templates.Count > 0)
            log.Write($"PUSH {d.Name}: {users.Count} usuario(s), {templates.Count} plantilla(s).");

        // The count includes every parsed item, including templates skipped for being invalid,
        // empty or malformed.
        return users.Count + templates.Count;
    }

    /// <summary>
    /// Entrega de comandos: el reloj pregunta periódicamente y recibe los
    /// pendientes y los enviados sin respuesta pasado <see cref="ResendAfter"/>.
    /// Los que agotan <see cref="MaxAttempts"/> se dan por fallidos.
    /// </summary>
    public async Task<string> GetRequestAsync(string sn, string? remoteIp,
                                              string? info, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var device = await TouchAsync(db, sn, remoteIp, info, ct);
        // Options from the query info are merged before the approval check, like in ReceiveAsync.
        MergeOptions(device, PushCapabilities.FromInfo(info));

        // Un reloj al que todavía no se ha aceptado no se toca: ni se
        // le entregan comandos ni se consumen los que había puesto el
        // programador.
        if (!Accepts(device))
        {
            // The save keeps the touch and options; queued commands stay untouched until the clock
            // is accepted.
            await db.SaveChangesAsync(ct);
            return "OK";
        }

        // With ResendAfter at 10 minutes and the time 12:00, the cutoff is 11:50, so a command
        // sent at 11:45 is due again.
        var resendBefore = DateTime.UtcNow - ResendAfter;

        // Los comandos que llevan demasiados intentos sin respuesta se
        // dan por perdidos — si no, seguirían ahí tapándolo todo hasta
        // que alguien los borrara a mano.
        var abandoned = await db.PushCommands
            .Where(c => c.DeviceId == device.Id
                     && c.Status == PushCommandStatus.Sent
                     && c.SentUtc < resendBefore
                     && c.Attempts >= MaxAttempts)
            .ToListAsync(ct);
        // With the default MaxAttempts of 5, a command delivered five times without an answer is
        // failed on the first poll more than ResendAfter after its last delivery, and each one
        // gets an audit entry.
        foreach (var c in abandoned)
        {
            c.Status = PushCommandStatus.Failed;
            c.CompletedUtc = DateTime.UtcNow;
            c.Result = $"sin respuesta tras {c.Attempts} intentos";
            await AuditAsync(db, device, c, false, ct);
        }

        // Pending and overdue Sent commands go out oldest Id first, capped per reply: with 25
        // queued and the default of 10, three polls empty the queue.
        var cmds = await db.PushCommands
            .Where(c => c.DeviceId == device.Id
                     && ((c.Status == PushCommandStatus.Pending)
                         || (c.Status == PushCommandStatus.Sent && c.SentUtc < resendBefore)))
            .OrderBy(c => c.Id)
            .Take(MaxCommandsPerRequest)
            .ToListAsync(ct);

        if (cmds.Count == 0)
        {
            // Las opciones recién informadas se guardan aunque no haya nada que enviar.
            await db.SaveChangesAsync(ct);
            return "OK";
        }

        // One timestamp for the whole batch makes all of them due for resend at the same moment.
        var sentUtc = DateTime.UtcNow;
        foreach (var c in cmds)
        {
            c.Status = PushCommandStatus.Sent;
            c.SentUtc = sentUtc;
            // Attempts counts deliveries, and that count is compared with MaxAttempts above.
            c.Attempts++;
        }
        // The save comes before the reply is built, so if the reply is lost the commands stay Sent
        // and go out again after ResendAfter.
        await db.SaveChangesAsync(ct);

        // En este protocolo cada línea va precedida de su propio código.
        return string.Join("\r\n", cmds.Select(c => PushProtocol.CommandLine(c.Id, c.Command))) + "\r\n";
    }

    /// <summary>
    /// Deja constancia en la auditoría de lo que terminó un comando al
    /// que el reloj contestó — o del que se dio por perdido.
    /// </summary>
    private static async Task AuditAsync(CyriLinDbContext db, Device d,
                                         PushCommand c, bool ok, CancellationToken ct)
    {
        // When there is no description, the command text is cut to 60 characters, so a
        // 200-character command shows its first 60.
        var detail = c.Description
                     ?? c.Command[..Math.Min(60, c.Command.Length)];
        // A failure shows the described return code when one exists. Otherwise it shows Result,
        // such as the no-answer text set for abandoned commands.
        var what = ok
            ? $"{d.Name}: {detail} (comando {c.Id}) hecho."
            : $"{d.Name}: {detail} (comando {c.Id}) falló: "
              + $"{(c.ReturnCode is int code ? PushCommandErrors.Describe(code) : c.Result)}";
        await CyriLin.Data.Security.Audit.WriteAsync(db,
            "PushCommand", what, null, d.Id, ok, "PUSH", ct);
    }

    /// <summary>
    /// Resultado de un comando, que el reloj envía por POST.
    /// Si el código de retorno es negativo el comando ha fallado y se
    /// deja constancia, que es la única manera de enterarse de que un
    /// comando determinado no ha surtido efecto.
    /// </summary>
    public async Task<string> CommandResultsAsync(string sn, string body,
                                                  CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Results do not go through TouchAsync or Accepts: an unknown serial gets "OK" with
        // nothing stored, and a known clock's results count whatever its approval.
        var device = await db.Devices.FirstOrDefaultAsync(x => x.SerialNumber == sn, ct);
        if (device is null)
            return "OK";

        // Only the last-seen time is refreshed here; host and info stay as they were.
        device.LastSeenUtc = DateTime.UtcNow;

        var results = PushProtocol.ParseCommandResults(body);
        var ids = results.Select(r => r.Id).ToList();
        // Filtering by this clock's Id means ids that belong to another clock's commands are
        // ignored.
        var cmds = await db.PushCommands
            .Where(c => c.DeviceId == device.Id && ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);

        foreach (var r in results)
        {
            // Result lines for unknown ids are skipped without error.
            if (!cmds.TryGetValue(r.Id, out var c))
                continue;
            c.ReturnCode = r.ReturnCode;
            // Zero or positive counts as done and a negative code as failed, so -1 makes the
            // command Failed.
            c.Status = r.ReturnCode >= 0 ? PushCommandStatus.Done : PushCommandStatus.Failed;
            c.CompletedUtc = DateTime.UtcNow;
            // Lo que el reloj devolvió de verdad.
            c.Result = r.Command;

            // Failures also go to the scheduler log, identified by description or by the first 60
            // characters of the command.
            if (r.ReturnCode < 0)
                log.Write($"PUSH {device.Name}: el comando {c.Id} falló (código {r.ReturnCode}): "
                          + (c.Description ?? c.Command[..Math.Min(60, c.Command.Length)]));
            await AuditAsync(db, device, c, r.ReturnCode >= 0, ct);
        }

        // A single save stores every updated command together with the clock's last-seen time.
        await db.SaveChangesAsync(ct);
        return "OK";
    }
}
