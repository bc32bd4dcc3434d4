/*
 * Manages users and biometric templates on a ZKTeco time clock over its command channel, and
 * drives on-device fingerprint and face enrollment. User operations read the full user list
 * through the device, then write or delete records in the 28- or 72-byte user layout the channel
 * reports. Template uploads are validated locally first, then streamed as one chunked data buffer.
 * Enrollment starts capture on the clock and hands event reading to ZkEnrollEventLoop, which turns
 * event codes into an outcome. Every change that succeeds ends with a RefreshData command.
 */
using System.Buffers.Binary;
using System.Text;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;
using CyriLin.Drivers.ZKTeco;
using CyriLin.Enrollment.Abstractions;

namespace CyriLin.Enrollment.Adapters.ZKTeco;
public sealed class ZkTecoEnrollment : IBiometricEnrollment
{
    public const string FingerFormat = "zkteco/finger";
    /// <summary>
    /// Largest slice of the template buffer sent per Data command.
    /// </summary>
    const int MaxChunk = 1024;
    readonly IBiometricDevice _device;
    readonly IZkCommandChannel _ch;

    /// <summary>
    /// Argumento que se envía al reloj en lugar del índice de dedo cuando se
    /// enrola un rostro.
    /// </summary>
    const int FaceArgument = 111;

    /// <summary>
    /// Tiempo máximo de espera de cada evento del ciclo de enrolamiento.
    /// </summary>
    public TimeSpan EnrollSampleTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Only Fingerprint has a storage format here. Face appears in the first set but in neither of
    /// the two later sets.
    /// </summary>
    public EnrollmentCapabilities Capabilities { get; } = new("zkteco",
        new Dictionary<BiometricType, string>()
        {
            [BiometricType.Fingerprint] = FingerFormat,
        },
        new HashSet<BiometricType> { BiometricType.Fingerprint, BiometricType.Face },
        new HashSet<BiometricType> { BiometricType.Fingerprint },
        new HashSet<BiometricType> { BiometricType.Fingerprint });

    public ZkTecoEnrollment(IBiometricDevice device, IZkCommandChannel channel)
    { _device = device; _ch = channel; }

    // ---------------- usuarios ----------------
    async Task<int> PacketSizeAsync(CancellationToken ct)
    {
        // When the channel has not yet reported a user packet size, a full user read is made
        // first. The size is used only if it is 28 or 72; any other value falls back to 72.
        if (_ch.UserPacketSize == 0) await _device.GetUsersAsync(ct);
        return _ch.UserPacketSize is 28 or 72 ? _ch.UserPacketSize : 72;
    }

    internal async Task<List<ZkUserRecord>> ReadUsersAsync(CancellationToken ct)
    {
        var users = await _device.GetUsersAsync(ct);
        // Normalizes device users: a null password becomes "", a card number that does not parse
        // as a long becomes 0, and a null group becomes "1".
        return users.Select(u => new ZkUserRecord(
            u.InternalId, u.UserId, u.Name,
            (int)u.Privilege, u.Password ?? "",
            long.TryParse(u.CardNumber, out var c) ? c : 0,
            u.Group ?? "1")).ToList();
    }

    public async Task<IReadOnlyList<EnrollmentUser>> GetUsersAsync(CancellationToken ct = default)
        => (await ReadUsersAsync(ct)).Select(ZkCodec.ToEnrollmentUser).ToList();

    public async Task UpsertUserAsync(EnrollmentUser user, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(user.UserId);
        var existing = await ReadUsersAsync(ct);
        var current = existing.FirstOrDefault(u => u.UserId == user.UserId);
        // An existing user keeps its Uid, so an upsert overwrites the record in place. A new user
        // gets the next free Uid. The group comes from the input, then the stored record, then
        // "1".
        var uid = current?.Uid ?? NextUid(existing);
        var rec = new ZkUserRecord(uid, user.UserId, user.Name, user.Privilege,
            user.Password ?? "", user.CardNumber,
            user.GroupId ?? current?.GroupId ?? "1");

        // The reported size is used for a single checked write only when at least one user was
        // read back and the channel size is 28 or 72. Otherwise the loop below probes both
        // layouts.
        bool sizeTrustedByReadback = existing.Count > 0 &&
            _ch.UserPacketSize is 28 or 72;
        if (sizeTrustedByReadback)
        {
            await ExpectOkAsync(ZkEnrollCommands.UserWrq,
                ZkCodec.EncodeUser(rec, _ch.UserPacketSize), L.T("escribir usuario"), ct);
            await RefreshAsync(ct);
            return;
        }
        // Sin lectura confiable: probar 72, luego 28 y re-leer.
        foreach (int sz in new[] { 72, 28 })
        {
            // A rejected write is skipped silently. An accepted one counts only if a re-read then
            // finds the UserId. If neither 72 nor 28 passes, the code falls through to the
            // exception.
            if ((await _ch.SendCommandAsync(
                ZkEnrollCommands.UserWrq, ZkCodec.EncodeUser(rec, sz), ct)).IsOk)
            {
                await RefreshAsync(ct);
                if ((await ReadUsersAsync(ct)).Any(u => u.UserId == user.UserId)) return;
            }
        }
        throw new InvalidOperationException(L.F(
            "El reloj no guardó el usuario {0} con ninguno de los formatos conocidos (72 y 28 bytes).",
            user.UserId));
    }

    internal static int NextUid(IReadOnlyList<ZkUserRecord> users)
    {
        // Takes max Uid + 1. For Uids {1, 2, 5} this gives 6. If the max is 65535, the candidate
        // 65536 exceeds the 16-bit range used by DeleteUserAsync, so the smallest unused value in
        // 1..65535 is taken instead. If every value is in use, First throws.
        int candidate = users.Count == 0 ? 1 : users.Max(u => u.Uid) + 1;
        if (candidate > 0xFFFF)
            candidate = Enumerable.Range(1, 0xFFFF)
                .Except(users.Select(u => u.Uid)).First();
        return candidate;
    }

    public async Task DeleteUserAsync(string userId, CancellationToken ct = default)
    {
        var users = await ReadUsersAsync(ct);
        var u = users.FirstOrDefault(x => x.UserId == userId);
        // An unknown UserId is a no-op, not an error.
        if (u is null) return;
        byte[] args = new byte[2];
        // The clock deletes by internal Uid, sent as a 16-bit little-endian value.
        BinaryPrimitives.WriteUInt16LittleEndian(args, (ushort)u.Uid);
        await ExpectOkAsync(ZkEnrollCommands.DeleteUser, args, L.T("borrar usuario"), ct);
        await RefreshAsync(ct);
    }

    // ---------------- plantillas ----------------
    public async Task<IReadOnlyList<BiometricTemplate>> GetTemplatesAsync(
        BiometricType type, CancellationToken ct = default)
    {
        if (type != BiometricType.Fingerprint)
            throw new EnrollmentNotSupportedException(L.F(
                "El protocolo ZKTeco TCP no permite leer plantillas de {0}.", type));

        // Keyed by Uid because finger records carry only the Uid. Templates whose Uid matches no
        // user are dropped below.
        var users = (await ReadUsersAsync(ct)).ToDictionary(u => u.Uid);
        if (users.Count == 0) return Array.Empty<BiometricTemplate>();
        // No abrir el buffer de datos cuando el reloj anuncia cero plantillas.
        var info = await _device.GetDeviceInfoAsync(ct);
        if (info.FingerprintCount == 0) return Array.Empty<BiometricTemplate>();
        var raw = await _ch.ReadLargeDataAsync(ZkEnrollCommands.DbRrq,
            ZkCodec.FctArgs(ZkEnrollCommands.FctFingerTmp, 0), ct);
        // A flag of 3 marks a duress finger, the same value UploadTemplatesAsync writes for
        // IsDuress; it writes 1 otherwise.
        return ZkCodec.DecodeFingers(raw)
            .Where(f => users.ContainsKey(f.Uid))
            .Select(f => new BiometricTemplate(
                users[f.Uid].UserId, BiometricType.Fingerprint, f.FingerIndex, FingerFormat,
                f.Template, f.Flag == 3))
            .ToList();
    }

    public async Task UploadTemplatesAsync(IReadOnlyList<BiometricTemplate> templates,
        CancellationToken ct = default)
    {
        if (templates.Count == 0) return;
        // Rechazar antes de tocar la conexión: una validación local nunca debe abrir
        // el buffer de datos del reloj. Lo que sigue sí requiere estar conectado.
        foreach (var tpl in templates)
        {
            // All templates are checked before any device call, so one bad entry leaves the clock
            // untouched.
            if (tpl.Type != BiometricType.Fingerprint || tpl.Format != FingerFormat)
                throw new EnrollmentNotSupportedException(L.F(
                    "No se puede subir una plantilla {0}/{1} a un ZKTeco; hay que enrolar en el reloj.",
                    tpl.Type, tpl.Format));
            if (tpl.Index is < 0 or > 9)
                throw new ArgumentOutOfRangeException(nameof(templates), L.T("Dedo fuera de 0..9."));
        }
        var users = (await ReadUsersAsync(ct)).ToDictionary(u => u.UserId);
        var grouped = new List<(ZkUserRecord user, IReadOnlyList<ZkFingerRecord> fingers)>();
        // Each UserId must already exist on the clock. A missing one throws before the buffer is
        // built, so nothing is sent.
        foreach (var g in templates.GroupBy(t => t.UserId))
        {
            if (!users.TryGetValue(g.Key, out var u))
                throw new InvalidOperationException(L.F(
                    "El usuario {0} no existe en el reloj; créalo antes.", g.Key));
            grouped.Add((u, g.Select(t => new ZkFingerRecord(u.Uid, t.Index,
                t.IsDuress ? 3 : 1, t.Data)).ToList()));
        }
        // The buffer is encoded with the same user packet size the clock uses for user records.
        var buffer = ZkCodec.BuildSaveUserTemps(grouped, await PacketSizeAsync(ct));
        await SendBufferAsync(buffer, ct);
        // Arguments are a 32-bit value 12 followed by two 16-bit values, 0 and 8, all
        // little-endian.
        byte[] args = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(args, 12u);
        BinaryPrimitives.WriteUInt16LittleEndian(args.AsSpan(4), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(args.AsSpan(6), 8);
        await ExpectOkAsync(ZkEnrollCommands.SaveUserTemps, args, L.T("guardar plantillas"), ct);
        // The reply to this FreeData is not checked.
        await _ch.SendCommandAsync(ZkEnrollCommands.FreeData, Array.Empty<byte>(), ct);
        await RefreshAsync(ct);
    }

    public async Task DeleteTemplatesAsync(string userId, BiometricType type,
        int? index = null, CancellationToken ct = default)
    {
        if (type != BiometricType.Fingerprint)
            throw new EnrollmentNotSupportedException(L.T("En ZKTeco el rostro se borra desenrolando al usuario y volviéndolo a crear."));
        var users = await ReadUsersAsync(ct);
        var u = users.FirstOrDefault(x => x.UserId == userId);
        if (u is null) return;
        // With no index, fingers 0 through 9 are all tried. With an index, only that finger is
        // tried.
        foreach (var fid in index is null ? Enumerable.Range(0, 10) : new[] { index.Value })
        {
            ZkReply r;
            if (await PacketSizeAsync(ct) == 72)
            {
                // 72-byte layout: the UserId in Latin1, cut to 24 bytes and zero-padded, then the
                // finger index at byte 24.
                byte[] args = new byte[25];
                Encoding.Latin1.GetBytes(userId, 0, Math.Min(userId.Length, 24))
                    .CopyTo(args.AsSpan());
                args[24] = (byte)fid;
                r = await _ch.SendCommandAsync(ZkEnrollCommands.DelUserTempById, args, ct);
            }
            else
            {
                // 28-byte layout: the 16-bit Uid, then the finger index.
                byte[] args = new byte[3];
                BinaryPrimitives.WriteUInt16LittleEndian(args, (ushort)u.Uid);
                args[2] = (byte)fid;
                r = await _ch.SendCommandAsync(ZkEnrollCommands.DeleteUserTemp, args, ct);
            }
            // Borrar una plantilla ausente no debe abortar el borrado del resto;
            // sí es un error cuando el usuario pidió un índice concreto.
            if (!r.IsOk && index is not null)
                throw new InvalidOperationException(L.F(
                    "El reloj rechazó borrar el dedo {0} (código {1}).", fid, r.Code));
        }
        await RefreshAsync(ct);
    }

    public async Task<EnrollOutcome> EnrollOnDeviceAsync(string userId, BiometricType type,
        int index, IProgress<EnrollProgress>? progress = null, CancellationToken ct = default)
    {
        if (type == BiometricType.Palm)
            throw new EnrollmentNotSupportedException(L.T("Captura de palma no implementada para ZKTeco."));
        // Un índice fuera de 0..9 se enrolaría en otro dedo o corrompería el
        // comando. Rechazarlo aquí protege a cualquier llamada directa.
        if (type == BiometricType.Fingerprint && index is < 0 or > 9)
            throw new ArgumentOutOfRangeException(nameof(index), L.T("Dedo fuera de 0..9."));
        var existing = await ReadUsersAsync(ct);
        if (existing.All(u => u.UserId != userId))
            throw new InvalidOperationException(L.F(
                "El usuario {0} no existe en el reloj; créalo antes.", userId));
        // A face is requested by sending FaceArgument where a finger index would go.
        int tempId = type == BiometricType.Face ? FaceArgument : index;
        byte[] args;
        if (await PacketSizeAsync(ct) == 72)
        {
            // 72-byte layout: the UserId in Latin1 (at most 24 bytes, zero-padded), the template
            // id at byte 24, and the value 1 at byte 25.
            args = new byte[26];
            Encoding.Latin1.GetBytes(userId, 0, Math.Min(userId.Length, 24))
                .CopyTo(args.AsSpan());
            args[24] = (byte)tempId;
            args[25] = 1;
        }
        else
        {
            // 28-byte layout: a 32-bit numeric form of the UserId from ZkCodec.NumericUserId, then
            // the template id.
            args = new byte[5];
            BinaryPrimitives.WriteUInt32LittleEndian(args, ZkCodec.NumericUserId(userId));
            args[4] = (byte)tempId;
        }
        // Clears any capture left running before enrollment starts. Its reply is ignored.
        await _ch.SendCommandAsync(ZkEnrollCommands.CancelCapture, Array.Empty<byte>(), ct);
        try
        {
            await ExpectOkAsync(ZkEnrollCommands.StartEnroll, args, L.T("iniciar enrolamiento"), ct);
            progress?.Report(new EnrollProgress(EnrollStage.WaitingForSample, 1, 3,
                type == BiometricType.Face
                    ? L.T("Mire a la cámara del reloj.")
                    : L.T("Coloque el dedo en el lector.")));
            // Three samples are requested. Each wait for an event is limited to
            // EnrollSampleTimeout.
            var outcome = await ZkEnrollEventLoop.RunAsync(timeout =>
                _ch.ReceiveEventAsync(timeout, ct), EnrollSampleTimeout, samples: 3, progress, ct);
            // Only a successful fingerprint enrollment reads templates back. The new template,
            // matched by UserId and index, is attached to the outcome, or null if none is found.
            if (!outcome.Success || type != BiometricType.Fingerprint) return outcome;
            var captured = await GetTemplatesAsync(BiometricType.Fingerprint, ct);
            return outcome with
            {
                Template = captured.FirstOrDefault(t => t.UserId == userId && t.Index == index)
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is returned as a Cancelled outcome instead of being thrown.
            return new EnrollOutcome(false, EnrollStage.Cancelled, L.T("Enrolamiento cancelado."));
        }
        finally
        {
            // Limpieza única: si el reloj ya salió por evento aceptado, el cancel es
            // inocuo; si aún estaba capturando, lo deja listo para el siguiente intento.
            try
            {
                // These cleanup commands use CancellationToken.None so they still run after the
                // caller's token has fired. The first sends four zero bytes.
                await _ch.SendCommandAsync(ZkEnrollCommands.RegEvent,
                    new byte[4], CancellationToken.None);
                await _ch.SendCommandAsync(ZkEnrollCommands.CancelCapture,
                    Array.Empty<byte>(), CancellationToken.None);
                await _ch.SendCommandAsync(ZkEnrollCommands.StartVerify,
                    Array.Empty<byte>(), CancellationToken.None);
            }
            catch { /* el device puede estar ocupado; no enmascarar el resultado principal */ }
        }
    }

    // ---------------- helpers ----------------
    async Task SendBufferAsync(byte[] buffer, CancellationToken ct)
    {
        // The data buffer is freed first, then sized with PrepareData and filled in slices. For
        // 2500 bytes that means slices 0..1024, 1024..2048 and 2048..2500. An empty buffer sends
        // no Data command.
        await _ch.SendCommandAsync(ZkEnrollCommands.FreeData, Array.Empty<byte>(), ct);
        byte[] prep = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(prep, (uint)buffer.Length);
        await ExpectOkAsync(ZkEnrollCommands.PrepareData, prep, L.T("preparar datos"), ct);
        for (int off = 0; off < buffer.Length; off += MaxChunk)
            await ExpectOkAsync(ZkEnrollCommands.Data,
                buffer[off..Math.Min(off + MaxChunk, buffer.Length)], L.T("enviar datos"), ct);
    }

    Task RefreshAsync(CancellationToken ct)
        => ExpectOkAsync(ZkEnrollCommands.RefreshData, Array.Empty<byte>(), L.T("refrescar datos"), ct);

    /// <summary>
    /// Any reply that is not OK becomes an InvalidOperationException naming the step, the command
    /// and the reply code.
    /// </summary>
    async Task ExpectOkAsync(ushort cmd, byte[] data, string what, CancellationToken ct)
    {
        var r = await _ch.SendCommandAsync(cmd, data, ct);
        if (!r.IsOk) throw new InvalidOperationException(
            L.F("El reloj rechazó '{0}' (comando {1}, respuesta {2}).", what, cmd, r.Code));
    }
}

/// <summary>
/// Interpreta los eventos del reloj durante el enrolamiento: rechazado, duplicado
/// o tiempo agotado. La recepción se inyecta para poder probarlo sin un reloj
/// conectado.
/// </summary>
internal static class ZkEnrollEventLoop
{
    /// <summary>
    /// `timeout` es el tiempo máximo de espera de cada evento.
    /// </summary>
    public static async Task<EnrollOutcome> RunAsync(
        Func<TimeSpan, Task<byte[]>> receive, TimeSpan timeout, int samples,
        IProgress<EnrollProgress>? progress, CancellationToken ct)
    {
        // Each sample needs two events in a row that are not failure codes, then one last event
        // after all samples. With 3 samples that makes seven events. Any code other than the three
        // failure codes counts as a pass.
        for (int sample = 1; sample <= samples; sample++)
        {
            var first = Fail(await NextResultAsync(receive, timeout, ct));
            if (first is not null) return first;
            var second = Fail(await NextResultAsync(receive, timeout, ct));
            if (second is not null) return second;
            progress?.Report(new EnrollProgress(EnrollStage.SampleAccepted, sample, samples,
                sample < samples ? L.T("Muestra aceptada. Repita.") : L.T("Muestra aceptada. Procesando...")));
        }
        var final = Fail(await NextResultAsync(receive, timeout, ct));
        if (final is not null) return final;
        progress?.Report(new EnrollProgress(EnrollStage.Completed, samples, samples,
            L.T("Enrolamiento completado.")));
        return new EnrollOutcome(true, EnrollStage.Completed, L.T("Enrolamiento completado."));
    }

    static async Task<ushort?> NextResultAsync(Func<TimeSpan, Task<byte[]>> receive,
        TimeSpan timeout, CancellationToken ct)
    {
        byte[] ev;
        do
        {
            // Cancellation is checked before every receive. The full timeout applies to each
            // receive call, so skipped short events restart the wait.
            ct.ThrowIfCancellationRequested();
            try { ev = await receive(timeout); }
            catch (TimeoutException) { return null; }
        } while (ev.Length < 2);
        // The event code is the first two bytes, read little-endian.
        return BinaryPrimitives.ReadUInt16LittleEndian(ev);
    }

    /// <summary>
    /// Returns null for a passing code. A null code, meaning no event arrived in time, is reported
    /// the same way as the clock's own timeout event.
    /// </summary>
    static EnrollOutcome? Fail(ushort? code) => code switch
    {
        ZkEnrollCommands.EnrollMismatch => new(false, EnrollStage.SampleRejected,
            L.T("Las muestras no coinciden. Intente de nuevo.")),
        ZkEnrollCommands.EnrollDuplicate => new(false, EnrollStage.Duplicate,
            L.T("Esa huella ya está registrada para otra persona.")),
        null or ZkEnrollCommands.EnrollTimeout => new(false, EnrollStage.TimedOut,
            L.T("Tiempo agotado esperando la muestra.")),
        _ => null,
    };
}
