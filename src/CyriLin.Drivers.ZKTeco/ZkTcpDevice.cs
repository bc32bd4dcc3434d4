/*
 * Drives a biometric attendance clock over a TCP socket, one request and one reply at a time.
 * Connect opens the socket and runs a handshake that learns the session id. After that, each
 * public operation becomes one or more commands through SendCoreAsync, which stamps the session
 * and reply ids and reads back one framed reply. A single semaphore serializes traffic so that
 * replies never interleave. Large tables are read under that lock as a multi-step transfer, and
 * reads of users or attendance are wrapped in disable/enable pairs so the clock stays frozen while
 * they run.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;

namespace CyriLin.Drivers.ZKTeco;

/// <summary>
/// Driver for ZKTeco devices over the TCP protocol.
/// </summary>
public sealed class ZkTcpDevice : IBiometricDevice, IAsyncDisposable, IZkCommandChannel, ICardReader
{
    public const string Id = "zkteco-tcp";

    // Largest block requested per data read.
    private const int MaxChunk = 65472;

    private readonly SemaphoreSlim _lock = new(1, 1);
    private TcpClient? _client;
    private NetworkStream? _stream;
    private ushort _sessionId;
    /// <summary>
    /// The first packet of a session carries reply id 0xFFFE. After that, the value is replaced
    /// from each reply header.
    /// </summary>
    private ushort _replyId = 0xFFFE;
    /// <summary>
    /// This is the per-frame read limit applied by ReadFrameAsync. It also caps the TCP connect.
    /// </summary>
    private TimeSpan _timeout = TimeSpan.FromSeconds(10);

    public string DriverId => Id;
    public string Vendor => "ZKTeco";

    public BiometricCapabilities Capabilities =>
        BiometricCapabilities.DeviceInfo |
        BiometricCapabilities.ReadUsers |
        BiometricCapabilities.ReadAttendance |
        BiometricCapabilities.ClearAttendance |
        BiometricCapabilities.SetTime;

    public bool IsConnected => _client?.Connected == true && _stream is not null;

    public async Task ConnectAsync(DeviceConnectionOptions options, CancellationToken ct = default)
    {
        // Reconnecting on a live instance first sends the disconnect command and drops the old
        // socket, so session ids from two connections never mix.
        if (IsConnected)
            await DisconnectAsync(ct);

        _timeout = options.Timeout ?? TimeSpan.FromSeconds(10);
        _client = new TcpClient { NoDelay = true };

        // The linked source cancels on either the caller's token or the timeout. The catch below
        // tells the two apart.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_timeout);

        try
        {
            await _client.ConnectAsync(options.Host!, options.Port, cts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException)
        {
            Cleanup();
            // A cancel by the caller propagates unchanged. A timeout or socket failure is wrapped
            // with the host and port in the message.
            if (ct.IsCancellationRequested) throw;
            throw new BiometricDeviceException(L.F("No se pudo conectar a {0}:{1}. Verifique IP, puerto y red.", options.Host!, options.Port), ex);
        }

        _stream = _client.GetStream();
        _sessionId = 0;

        // The first connect command goes out with session id 0; the reply header
        // carries the session id to use from then on.
        _replyId = 0xFFFE; // first packet uses reply id 0xFFFE
        var reply = await SendCommandAsync(1000, [], ct);
        // SendCoreAsync stores the session id from every reply header. Copying it here makes every
        // later packet carry the id the device assigned in its handshake reply.
        _sessionId = _lastSessionId;

        // Code 2000 accepts the connection directly. Code 2005 asks for the Comm Key, and any
        // other code aborts and closes the socket.
        if (reply.Code == 2005)
        {
            // Device requires communication password (Comm Key).
            reply = await SendCommandAsync(1102,
                ZkProtocol.MakeCommKey(options.CommKey, _sessionId, 50), ct);
            if (reply.Code != 2000)
            {
                Cleanup();
                throw new BiometricDeviceException(L.T("El reloj rechazó la contraseña de comunicación (Comm Key)."));
            }
        }
        else if (reply.Code != 2000)
        {
            Cleanup();
            throw new BiometricDeviceException(L.F("El reloj respondió {0} al conectar.", reply.Code));
        }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // Disconnecting without a stream does nothing, so calling it twice or from DisposeAsync
        // after a failed connect is harmless.
        if (_stream is null) return;
        try { await SendCommandAsync(1001, [], ct); }
        catch { /* best effort */ }
        Cleanup();
    }

    public async ValueTask DisposeAsync()
    {
        // The semaphore is disposed only after the disconnect command has gone out through it. Any
        // later call that tries to take the lock will fail.
        await DisconnectAsync();
        _lock.Dispose();
    }

    private void Cleanup()
    {
        _stream?.Dispose();
        _client?.Dispose();
        _stream = null;
        _client = null;
        _sizes = null;
    }

    public async Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken ct = default)
    {
        // The counts come from the size table. If that table is missing or short, all counts are
        // zero rather than an exception.
        var sizes = await ReadSizesAsync(ct);
        var serial = await GetOptionAsync("~SerialNumber", ct);
        var name = await GetOptionAsync("~DeviceName", ct);
        var platform = await GetOptionAsync("~Platform", ct);

        // Firmware version is a free-text query, not a ~key option.
        string? firmware = null;
        var fw = await SendCommandAsync(1100, [], ct);
        // A failed firmware or time query leaves that field null instead of failing the whole
        // call.
        if (fw.Code == 2000)
            firmware = ZkProtocol.ReadString(fw.Data);

        DateTime? deviceTime = null;
        var t = await SendCommandAsync(201, [], ct);
        // The time reply must hold at least a 4-byte little-endian value before it is decoded.
        if (t.Code == 2000 && t.Data.Length >= 4)
            deviceTime = ZkProtocol.DecodeTime(BinaryPrimitives.ReadUInt32LittleEndian(t.Data));

        // The device name option holds the clock's model.
        return new DeviceInfo(serial, name, firmware, platform, deviceTime,
            UserCount: sizes.Users, FingerprintCount: sizes.Fingers, FaceCount: sizes.Faces, AttendanceCount: sizes.Records)
        {
            AttendanceCapacity = sizes.RecordCapacity > 0 ? sizes.RecordCapacity : null,
        };
    }

    private async Task<ZkSizes> ReadSizesAsync(CancellationToken ct)
    {
        var reply = await SendCommandAsync(50, [], ct);
        // The table must hold at least 80 bytes, which is twenty int32 fields. Otherwise _sizesOk
        // is false and callers treat the zero counts as unknown rather than as empty.
        _sizesOk = reply.Code == 2000 && reply.Data.Length >= 20 * 4;
        if (!_sizesOk) return _sizes = new ZkSizes(0, 0, 0, 0);

        // Indices into the int32 array of the reply.
        int At(int i) =>
            BinaryPrimitives.ReadInt32LittleEndian(reply.Data.AsSpan(i * 4));

        // Array index 20 holds the face count. Not every firmware sends it, so guard the length.
        var faces = reply.Data.Length >= 92
            ? BinaryPrimitives.ReadInt32LittleEndian(reply.Data.AsSpan(80))
            : 0;
        // The fields are read at int32 indices 4, 6, 8 and 16. For example, index 8 is byte offset
        // 32 and feeds Records.
        return _sizes = new ZkSizes(At(4), At(6), At(8), faces, At(16));
    }

    /// <summary>
    /// Reads one "~key" option; the device answers "key=value".
    /// </summary>
    private async Task<string?> GetOptionAsync(string key, CancellationToken ct)
    {
        // The key goes out as NUL-terminated ASCII.
        var reply = await SendCommandAsync(11,
            Encoding.ASCII.GetBytes(key + "\0"), ct);
        if (reply.Code != 2000) return null;

        var text = ZkProtocol.ReadString(reply.Data);
        var idx = text.IndexOf('=');
        // For example, a reply text of "~DeviceName=ABC " yields "ABC". A reply with no '=' yields
        // null.
        return idx < 0 ? null : text[(idx + 1)..].Trim();
    }

    public async Task<IReadOnlyList<BiometricUser>> GetUsersAsync(CancellationToken ct = default)
    {
        var raw = await ReadRawUsersAsync(ct);
        return raw.Select(ToUser).ToList();
    }

    public async Task<IReadOnlyList<AttendancePunch>> GetAttendanceAsync(CancellationToken ct = default)
    {
        var sizes = await ReadSizesAsync(ct);
        // The transfer is skipped only when a trusted size table reports zero records. An
        // untrusted table still lets the download run.
        if (_sizesOk && sizes.Records == 0) return [];

        var userIdByUid = new Dictionary<int, string>();

        await DisableAsync(ct); // freeze the clock while reading
        try
        {
            var data = await ReadLargeDataAsync(13, new byte[8], ct);
            if (data.Length == 0) return [];

            // The row size is chosen from 8, 16 or 40 bytes, using the payload length and the
            // reported record count.
            var recordSize = ZkProtocol.GuessRecordSize(data.Length, sizes.Records, [8, 16, 40]);
            // 8-byte rows only carry a uid, so the user number is recovered from the
            // enrolled-user table read on the same session.
            if (recordSize == 8)
                foreach (var u in await ReadRawUsersCoreAsync(ct)) userIdByUid[u.Uid] = u.UserId;

            // Rows whose timestamp decodes to DateTime.MinValue are dropped before mapping.
            return ZkProtocol.ParseAttendance(data, recordSize, userIdByUid)
                .Where(a => a.Timestamp != DateTime.MinValue)
                .Select(a => new AttendancePunch(a.UserId, a.Timestamp,
                    MapVerify(a.Verify), MapState(a.State),
                    a.WorkCode, a.Verify, a.State))
                .ToList();
        }
        finally
        {
            // The clock is re-enabled even when the read throws, because an early return or
            // exception would otherwise leave it frozen.
            await EnableAsync();
        }
    }

    public async Task ClearAttendanceAsync(CancellationToken ct = default)
    {
        await DisableAsync(ct);
        try
        {
            var reply = await SendCommandAsync(15, [], ct);
            if (reply.Code != 2000)
                throw new BiometricDeviceException(L.T("El reloj no permitió borrar las marcas."));
            await SendCommandAsync(1013, [], ct);
        }
        finally
        {
            await EnableAsync();
        }
    }

    public async Task SetTimeAsync(DateTime localTime, CancellationToken ct = default)
    {
        var data = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(data, ZkProtocol.EncodeTime(localTime));
        // The time is sent as one 4-byte little-endian encoded value.
        var reply = await SendCommandAsync(202, data, ct);
        if (reply.Code != 2000)
            throw new BiometricDeviceException(L.T("El reloj no aceptó la hora."));
        await SendCommandAsync(1013, [], ct);
    }

    /// <summary>
    /// This is zero until the first user table is read. After that, it holds the row size guessed
    /// for the last table, such as 28 or 72.
    /// </summary>
    public int UserPacketSize { get; private set; }

    /// <summary>True when the device answered with a size table this parser could trust.</summary>
    private bool _sizesOk;

    /// <summary>Session id from the header of the last reply.</summary>
    private ushort _lastSessionId;

    /// <summary>
    /// Counters read from the device's size table (int32 little-endian fields).
    /// </summary>
    internal sealed record ZkSizes(int Users, int Fingers, int Records, int Faces, int RecordCapacity = 0);

    private ZkSizes? _sizes;

    private async Task<List<ZkProtocol.RawUser>> ReadRawUsersAsync(CancellationToken ct)
    {
        await DisableAsync(ct);
        try { return await ReadRawUsersCoreAsync(ct); }
        finally { await EnableAsync(); }
    }

    private async Task<List<ZkProtocol.RawUser>> ReadRawUsersCoreAsync(CancellationToken ct)
    {
        var sizes = await ReadSizesAsync(ct);
        // A trusted zero user count returns an empty list without starting a transfer.
        if (_sizesOk && sizes.Users == 0) return [];

        var request = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(request, 5);

        var data = await ReadLargeDataAsync(9, request, ct);
        if (data.Length == 0)
        {
            // An empty transfer is an error only when a trusted table promised users. Otherwise it
            // is treated as no users.
            if (_sizesOk && sizes.Users > 0)
                throw new BiometricDeviceException(L.F("El reloj informó {0} usuarios pero no entregó la tabla.", sizes.Users));
            return [];
        }

        UserPacketSize = ZkProtocol.GuessRecordSize(data.Length, sizes.Users, [28, 72]);
        return ZkProtocol.ParseUsers(data, UserPacketSize);
    }

    private static BiometricUser ToUser(ZkProtocol.RawUser u) => new(
        UserId: u.UserId,
        Name: u.Name,
        InternalId: u.Uid,
        Privilege: Enum.IsDefined(typeof(UserPrivilege), u.Privilege) ? (UserPrivilege)u.Privilege : UserPrivilege.User,
        CardNumber: u.Card == 0 ? null : u.Card.ToString(),
        Password: string.IsNullOrEmpty(u.Password) ? null : u.Password,
        Group: u.Group)
    {
        Enabled = u.Privilege != 4,
    };

    internal static VerifyMode MapVerify(int code) => VerifyCodes.ModeOf(code);

    /// <summary>
    /// For example, code 3 maps to (PunchState)3, while code 7 or -1 maps to Unknown.
    /// </summary>
    internal static PunchState MapState(int code) => code is >= 0 and <= 5 ? (PunchState)code : PunchState.Unknown;

    private Task DisableAsync(CancellationToken ct) => SendCommandAsync(1003, [], ct);
    /// <summary>
    /// Runs in the finally blocks after a disable, so it takes no token: a cancelled caller still
    /// gets the clock unfrozen for its users.
    /// </summary>
    private Task EnableAsync() => SendCommandAsync(1002, [], CancellationToken.None);

    // --- Low level transport --------------------------------------------------------

    /// <summary>Sends a command and returns the device reply (the reply id is managed internally).</summary>
    public async Task<ZkReply> SendCommandAsync(ushort command, byte[] data, CancellationToken ct = default)
    {
        // SemaphoreSlim is not re-entrant, so code that already holds the lock must call
        // SendCoreAsync directly or it will deadlock.
        await _lock.WaitAsync(ct);
        try
        {
            return await SendCoreAsync(command, data, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<ZkReply> SendCoreAsync(ushort command, byte[] data, CancellationToken ct)
    {
        if (_stream is null)
            throw new BiometricDeviceException(L.T("No hay conexión con el reloj."));

        // The packet is built with the current ids and then patched in place before it is sent.
        var packet = ZkProtocol.BuildPacket(command, _sessionId, _replyId, data);
        // The modulus wraps the id. For example, 0xFFFE + 1 = 65535, and 65535 % 65535 = 0, so the
        // second packet of a session carries reply id 0.
        var nextReplyId = (ushort)((_replyId + 1) % ushort.MaxValue);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), nextReplyId);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), 0);
        // The checksum is computed over a copy whose checksum field is zero and whose reply id is
        // still the current one. It is then written at offset 2 of the packet that carries the
        // next id.
        var withoutChecksum = (byte[])packet.Clone();
        BinaryPrimitives.WriteUInt16LittleEndian(withoutChecksum.AsSpan(6), _replyId);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), ZkProtocol.Checksum(withoutChecksum));
        _replyId = nextReplyId;

        var frame = ZkProtocol.WrapTcp(packet);
        await _stream.WriteAsync(frame, ct);

        var (commandCode, sessionId, replyId, payload) = await ReadFrameAsync(ct);

        _lastSessionId = sessionId;
        // The reply id is taken from the device's reply, so the next command continues from
        // whatever id the device echoed.
        _replyId = replyId;

        return new ZkReply(commandCode, payload);
    }

    /// <summary>
    /// Streams a large transfer (user table / attendance log).
    /// </summary>
    public async Task<byte[]> ReadLargeDataAsync(ushort command, byte[] data, CancellationToken ct = default)
    {
        // The transfer spans several commands (request -> chunk reads -> free), so hold
        // the lock for the whole transaction.
        await _lock.WaitAsync(ct);
        try
        {
            // [ControlByte][CommandId:2][Arguments...]
            var request = new byte[3 + data.Length];
            request[0] = 0x01;
            BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(1), command);
            data.CopyTo(request, 3);

            // The inner calls go straight to SendCoreAsync because this method already holds the
            // lock.
            var reply = await SendCoreAsync(1503, request, ct);

            byte[] result;
            // Small responses skip streaming and come back inline.
            if (reply.Code == 1501)
            {
                result = reply.Data;
            }
            // [ReplyCode][Size:4][Unused...][OperationId:2]
            else if (reply.Code is not (2001 or 2005 or 4991) && reply.Data.Length >= 5)
            {
                var announced = BinaryPrimitives.ReadUInt32LittleEndian(reply.Data.AsSpan(1));
                // Values above int.MaxValue are rejected before the cast, so the size can never
                // turn negative.
                if (announced > int.MaxValue)
                    throw new BiometricDeviceException(L.F("El reloj no entregó los datos (respuesta {0}, {1} bytes).", reply.Code, reply.Data.Length));
                var size = (int)announced;
                // The buffer grows with the data actually received rather than the announced size.
                using var ms = new MemoryStream(Math.Min(size, MaxChunk));
                var start = 0;
                // For example, a 100000-byte table is fetched as one 65472-byte chunk followed by
                // one 34528-byte chunk.
                while (start < size)
                {
                    var chunk = Math.Min(MaxChunk, size - start);
                    ms.Write(await ReadChunkAsync(start, chunk, ct));
                    start += chunk;
                }

                // The buffer-free command runs only after every chunk has been read.
                await SendCoreAsync(1502, [], ct); // release the buffer

                result = ms.ToArray();
            }
            else if (reply.Code == 4991)
            {
                // Code 4991 gets its own message. Codes 2001 and 2005, and streamed replies
                // shorter than 5 bytes, fall through to the generic error.
                throw new BiometricDeviceException(L.T("El reloj no permitió leer los datos (4991). Salga del menú del reloj e intente de nuevo."));
            }
            else
            {
                throw new BiometricDeviceException(L.F("El reloj no entregó los datos (respuesta {0}, {1} bytes).", reply.Code, reply.Data.Length));
            }

            // Some firmware prefixes the table with its size as an int32; strip it so
            // callers see the bare table in either framing.
            if (result.Length >= 4 &&
                BinaryPrimitives.ReadUInt32LittleEndian(result) == result.Length - 4)
                return result[4..];
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<byte[]> ReadChunkAsync(int start, int size, CancellationToken ct)
    {
        var request = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(request, start);
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(4), size);

        var reply = await SendCoreAsync(1504, request, ct);
        // The device may answer a chunk request inline with 1501, in which case that reply's
        // payload is the whole chunk.
        if (reply.Code == 1501)
            return reply.Data;
        if (reply.Code != 1500)
            throw new BiometricDeviceException(L.F("Error leyendo bloque de datos (respuesta {0}).", reply.Code));

        if (reply.Data.Length < 4)
            throw new BiometricDeviceException(L.F("Error leyendo bloque de datos (respuesta {0}).", reply.Code));
        // Code 1500 announces how many bytes will follow in separate 1501 frames. Each frame is
        // read without sending a new command until at least that many bytes have arrived.
        var announced = BinaryPrimitives.ReadUInt32LittleEndian(reply.Data);
        if (announced > int.MaxValue)
            throw new BiometricDeviceException(L.F("Error leyendo bloque de datos (respuesta {0}).", reply.Code));
        var expected = (int)announced;
        // The starting capacity is clamped to the requested chunk size, so a large announced value
        // cannot reserve a huge buffer up front.
        using var ms = new MemoryStream(Math.Clamp(expected, 0, Math.Max(size, 0)));
        while (ms.Length < expected)
        {
            var (code, _, _, payload) = await ReadFrameAsync(ct);
            if (code != 1501)
                throw new BiometricDeviceException(L.F("Paquete inesperado {0} durante la descarga.", code));
            ms.Write(payload);
        }

        // One more frame with code 2000 must close every streamed chunk. Without reading it, that
        // frame would be taken as the reply to the next command.
        var (ack, _, _, _) = await ReadFrameAsync(ct);
        if (ack != 2000)
            throw new BiometricDeviceException(L.F("Fin de bloque inesperado ({0}).", ack));

        return ms.ToArray();
    }

    /// <summary>Event flag for card scans.</summary>
    public const uint EventCard = 0x0800;

    /// <summary>
    /// Waits for one card scan and returns the card number.
    /// </summary>
    public async Task<string?> ReadCardAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        var subscribe = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(subscribe, EventCard);
        // Command 500 with the EventCard bit subscribes to card scans.
        await SendCommandAsync(500, subscribe, ct);

        try
        {
            // The deadline is fixed once and the remaining time is recomputed each loop, so
            // ignored non-card events do not extend the wait.
            var until = DateTime.UtcNow + timeout;
            do
            {
                var remaining = until - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) throw new TimeoutException(L.T("No pasaron ninguna tarjeta por el reloj."));
                var (code, data) = await ReceiveEventWithCodeAsync(remaining, ct);
                var card = ParseCardEvent(code, data);
                if (card is not null) return card;
            }
            while (true);
        }
        finally
        {
            // A zero mask unsubscribes. It uses CancellationToken.None so the subscription is
            // cleared even after a timeout or a cancel.
            try { await SendCommandAsync(500, new byte[4], CancellationToken.None); }
            catch { /* connection may already be down */ }
        }
    }

    /// <summary>
    /// Card number from a raw 0x1F4 frame: the hardware card code at offset 0
    /// (little-endian). Null for any other event or a wrong frame.
    /// </summary>
    public static string? ParseCardEvent(ushort eventCode, byte[] data)
    {
        // For example, event code 0x0800 with data bytes 39 30 00 00 gives 12345. A code without
        // bit 0x0800, or data under 4 bytes, gives null.
        if ((eventCode & EventCard) == 0 || data.Length < 4) return null;
        var hardware = BinaryPrimitives.ReadUInt32LittleEndian(data);
        // 0 means the scan didn't carry the code.
        return hardware == 0 ? null : hardware.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Waits for one pushed datagram of an enabled event.</summary>
    public async Task<byte[]> ReceiveEventAsync(TimeSpan timeout, CancellationToken ct = default)
        => (await ReceiveEventWithCodeAsync(timeout, ct)).Data;

    /// <summary>As <see cref="ReceiveEventAsync"/>, exposing the event code.</summary>
    public async Task<(ushort Code, byte[] Data)> ReceiveEventWithCodeAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // The lock is held while waiting, so commands from other callers queue behind an event
        // wait for up to the whole timeout.
        await _lock.WaitAsync(ct);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);

            (ushort Code, ushort SessionId, ushort ReplyId, byte[] Payload) frame;
            do
            {
                try
                {
                    // The default per-frame timeout is turned off, so only the caller's timeout
                    // bounds the wait.
                    frame = await ReadFrameAsync(cts.Token, applyDefaultTimeout: false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException(L.T("No llegó ningún evento del reloj."));
                }
            }
            while (frame.Code != 500);

            // The device keeps the data flowing until the client acknowledges it.
            var ack = ZkProtocol.BuildPacket(2000, _sessionId, 0xFFFE, default);
            await _stream!.WriteAsync(ZkProtocol.WrapTcp(ack), ct);
            // Event frames carry the event code in the header's session-id field.
            return (frame.SessionId, frame.Payload);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<(ushort Code, ushort SessionId, ushort ReplyId, byte[] Payload)> ReadFrameAsync(
        CancellationToken ct, bool applyDefaultTimeout = true)
    {
        var stream = _stream ?? throw new BiometricDeviceException(L.T("No hay conexión con el reloj."));

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (applyDefaultTimeout) cts.CancelAfter(_timeout);

        try
        {
            var head = new byte[8];
            // Each frame has an 8-byte head, four magic bytes and a little-endian uint32 body
            // length, followed by a body with a command at 0, a session id at 4, a reply id at 6
            // and a payload from 8.
            await stream.ReadExactlyAsync(head, cts.Token);

            if (!head.AsSpan(0, 4).SequenceEqual(ZkProtocol.TcpMagic))
                throw new BiometricDeviceException(L.T("Respuesta con formato inválido (¿el equipo usa UDP o no es ZKTeco?)."));

            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4));
            // A length above int.MaxValue casts to a negative int, so the lower bound rejects it
            // too. The upper bound caps one frame at 16 MiB.
            if (length < 8 || length > 16 * 1024 * 1024)
                throw new BiometricDeviceException(L.F("Longitud de paquete inválida: {0}.", length));

            var body = new byte[length];
            await stream.ReadExactlyAsync(body, cts.Token);

            return (
                BinaryPrimitives.ReadUInt16LittleEndian(body),
                BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(4)),
                BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(6)),
                body[8..]);
        }
        catch (OperationCanceledException) when (applyDefaultTimeout && !ct.IsCancellationRequested)
        {
            // Only the default timeout becomes this error. Caller cancels, and timeouts from
            // ReceiveEventWithCodeAsync, pass through.
            throw new BiometricDeviceException(L.T("El reloj no respondió a tiempo."));
        }
        catch (EndOfStreamException ex)
        {
            // A closed stream drops the socket, so IsConnected turns false and later commands fail
            // with the no-connection error instead of reading a dead stream.
            Cleanup();
            throw new BiometricDeviceException(L.T("El reloj cerró la conexión."), ex);
        }
    }
}
