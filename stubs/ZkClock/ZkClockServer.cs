// Stand-in for a ZKTeco time clock on the TCP 4370 protocol (see Program.cs for the data file).
// It answers the commands the program's ZKTeco driver and enrollment send, from the data it holds.

using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZkClock;

public sealed record ClockUser(int Uid, string UserId, string Name, int Privilege = 0, uint Card = 0, string Password = "", string Group = "1");

public sealed record ClockPunch(string UserId, DateTime Time, int State = 0, int Verify = 1);

public sealed record ClockFinger(int Uid, int Finger, byte[] Template);

public sealed class ZkClockServer : IDisposable
{
    private static readonly byte[] Magic = [0x50, 0x50, 0x82, 0x7D];
    private static readonly Encoding Text = Encoding.Latin1;
    private const uint CardEvent = 0x0800;

    private readonly object _gate = new();
    private readonly List<ClockUser> _users = [];
    private readonly List<ClockPunch> _punches = [];
    private readonly List<ClockFinger> _fingers = [];
    private readonly Dictionary<string, string> _options = new(StringComparer.OrdinalIgnoreCase);
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private TimeSpan _offset;
    private uint? _heldCard;
    private int _nextSession = 1;

    /// <summary>Reads the data (the file format of Program.cs) and listens on 127.0.0.1:<paramref name="port"/> (0: a free port).</summary>
    public static ZkClockServer Start(string data, int port = 0) => new(data, port);

    private ZkClockServer(string data, int port)
    {
        foreach (var line in data.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
        {
            var f = line.Split('|');
            string At(int i, string dflt = "") => f.Length > i && f[i].Length > 0 ? f[i] : dflt;
            switch (f[0])
            {
                case "option": _options[f[1]] = At(2); break;
                case "commkey": CommKey = int.Parse(f[1]); break;
                case "user":
                    _users.Add(new ClockUser(int.Parse(f[1]), f[2], At(3), int.Parse(At(4, "0")), uint.Parse(At(5, "0")), At(6), At(7, "1")));
                    break;
                case "punch":
                    _punches.Add(new ClockPunch(f[1], DateTime.ParseExact(f[2], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        int.Parse(At(3, "0")), int.Parse(At(4, "1"))));
                    break;
                case "card": _heldCard = uint.Parse(f[1]); break;
                case "finger": _fingers.Add(new ClockFinger(int.Parse(f[1]), int.Parse(f[2]), Convert.FromBase64String(f[3]))); break;
                default: throw new FormatException($"unknown record: {line}");
            }
        }

        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }
    public int CommKey { get; }

    /// <summary>The clock's own time: the machine's local time moved by the last time set.</summary>
    public DateTime Now => DateTime.Now + _offset;

    public ClockUser[] Users { get { lock (_gate) return [.. _users]; } }
    public ClockPunch[] Punches { get { lock (_gate) return [.. _punches]; } }
    public ClockFinger[] Fingers { get { lock (_gate) return [.. _fingers]; } }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private sealed class Connection(NetworkStream stream)
    {
        public async Task SendAsync(ushort command, ushort session, ushort replyId, byte[] data)
        {
            var packet = new byte[8 + data.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(packet, command);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(4), session);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), replyId);
            data.CopyTo(packet, 8);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), Checksum(packet));
            var frame = new byte[8 + packet.Length];
            Magic.CopyTo(frame, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), (uint)packet.Length);
            packet.CopyTo(frame, 8);
            await stream.WriteAsync(frame);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var conn = new Connection(stream);
        ushort session = 0;
        var authorised = false;
        byte[]? outgoing = null;   // table prepared by 1503, read by 1504
        MemoryStream? incoming = null;  // data sent by the client with 1500/1501
        try
        {
            var head = new byte[8];
            while (true)
            {
                await stream.ReadExactlyAsync(head, _stop.Token);
                if (!head.AsSpan(0, 4).SequenceEqual(Magic)) return;
                var body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4))];
                await stream.ReadExactlyAsync(body, _stop.Token);
                var cmd = BinaryPrimitives.ReadUInt16LittleEndian(body);
                var replyId = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(6));
                var data = body[8..];
                if (cmd == 2000) continue; // the client's acknowledgement of an event

                ushort code = 2000;
                byte[] answer = [];
                if (cmd == 1000)
                {
                    session = (ushort)Interlocked.Increment(ref _nextSession);
                    authorised = CommKey == 0;
                    code = authorised ? (ushort)2000 : (ushort)2005;
                }
                else if (cmd == 1102)
                {
                    authorised = data.AsSpan().SequenceEqual(CommKeyPayload(CommKey, session, data.Length > 2 ? data[2] : (byte)0));
                    code = authorised ? (ushort)2000 : (ushort)2005;
                }
                else if (!authorised)
                    code = 2005;
                else if (cmd == 1504)
                {
                    // [start][size] of the prepared table: announced with 1500, sent in 1501 frames, closed with 2000.
                    var start = BinaryPrimitives.ReadInt32LittleEndian(data);
                    var size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
                    var block = outgoing is null ? [] : outgoing.AsSpan(start, Math.Min(size, outgoing.Length - start)).ToArray();
                    await conn.SendAsync(1500, session, replyId, U32((uint)block.Length));
                    for (var o = 0; o < block.Length; o += 1024)
                        await conn.SendAsync(1501, session, replyId, block[o..Math.Min(o + 1024, block.Length)]);
                    await conn.SendAsync(2000, session, replyId, []);
                    continue;
                }
                else
                    lock (_gate)
                    {
                        (var c, answer) = Handle(cmd, data, ref outgoing, ref incoming);
                        code = (ushort)c;
                    }

                await conn.SendAsync(code, session, replyId, answer);
                if (cmd == 61 && code == 2000) await EnrollAsync(conn, data);
                if (cmd == 500 && code == 2000 && _heldCard is uint card && (BinaryPrimitives.ReadUInt32LittleEndian(data) & CardEvent) != 0)
                    await conn.SendAsync(500, (ushort)CardEvent, 0, U32(card)); // the held card read: event code 0x0800, card number
                if (cmd == 1001) return;
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>One command of an authorised session, under the data lock: reply code and payload.</summary>
    private (int, byte[]) Handle(ushort cmd, byte[] data, ref byte[]? outgoing, ref MemoryStream? incoming)
    {
        switch (cmd)
        {
            case 11: // option "~Name\0": "~Name=value\0"
                var key = ReadStr(data);
                return _options.TryGetValue(key.TrimStart('~'), out var value) ? (2000, Text.GetBytes($"{key}={value}\0")) : (2001, []);
            case 1100: // firmware
                return _options.TryGetValue("Firmware", out var fw) ? (2000, Text.GetBytes(fw + "\0")) : (2001, []);
            case 201: // get time
                return (2000, U32(EncodeTime(Now)));
            case 202: // set time
                _offset = DecodeTime(BinaryPrimitives.ReadUInt32LittleEndian(data)) - DateTime.Now;
                return (2000, []);
            case 50: // counters: int32 [4] users, [6] fingers, [8] punches, [16] punch capacity, [20] faces
                var counters = new byte[23 * 4];
                BinaryPrimitives.WriteInt32LittleEndian(counters.AsSpan(4 * 4), _users.Count);
                BinaryPrimitives.WriteInt32LittleEndian(counters.AsSpan(6 * 4), _fingers.Count);
                BinaryPrimitives.WriteInt32LittleEndian(counters.AsSpan(8 * 4), _punches.Count);
                BinaryPrimitives.WriteInt32LittleEndian(counters.AsSpan(16 * 4), 100_000);
                return (2000, counters);
            case 15: // clear punches
                _punches.Clear();
                return (2000, []);
            case 1503: // prepare a table: [1][u16 what][args]; 9 users, 13 punches, 7 fingers
                var table = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(1)) switch
                {
                    9 => _users.SelectMany(UserRecord).ToArray(),
                    13 => _punches.SelectMany(PunchRecord).ToArray(),
                    7 => _fingers.SelectMany(FingerRecord).ToArray(),
                    _ => null,
                };
                if (table is null) return (2001, []);
                outgoing = [.. U32((uint)table.Length), .. table]; // the table goes out behind its own size
                return (1500, [0, .. U32((uint)outgoing.Length)]);
            case 1502: // free the buffers
                outgoing = null;
                incoming = null;
                return (2000, []);
            case 1500: // the client announces data
                incoming = new MemoryStream();
                return (2000, []);
            case 1501: // a piece of it
                if (incoming is null) return (2001, []);
                incoming.Write(data);
                return (2000, []);
            case 8: // write a user (72-byte record only: this clock is a 72-byte one)
                if (data.Length != 72) return (2001, []);
                Upsert(ParseUser(data));
                return (2000, []);
            case 18: // delete a user by uid, with the user's templates
                var uid = BinaryPrimitives.ReadUInt16LittleEndian(data);
                _users.RemoveAll(u => u.Uid == uid);
                _fingers.RemoveAll(f => f.Uid == uid);
                return (2000, []);
            case 19: // delete a finger: u16 uid, finger
                return RemoveFinger(BinaryPrimitives.ReadUInt16LittleEndian(data), data[2]);
            case 134: // delete a finger: 24-byte user id, finger
                var owner = _users.FirstOrDefault(u => u.UserId == ReadStr(data.AsSpan(0, 24)));
                return owner is null ? (2001, []) : RemoveFinger(owner.Uid, data[24]);
            case 110: // save the users and templates sent with 1500/1501
                return incoming is null ? (2001, []) : SaveTemplates(incoming.ToArray());
            case 61: // start enrolling [24-byte user id][finger 0-9, or 111 for a face][1] a user the clock holds
                return data.Length == 26 && _users.Any(u => u.UserId == ReadStr(data.AsSpan(0, 24))) ? (2000, []) : (2001, []);
            case 60 or 62 or 500 or 1001 or 1002 or 1003 or 1013: // verify, cancel, event mask, exit, enable, disable, refresh
                return (2000, []);
            default:
                return (2001, []);
        }
    }

    /// <summary>
    /// The enrollment started by 61, with the finger placed three times: two events per sample
    /// (finger read, sample taken), then a finger's template is stored and a last event ends it.
    /// Every event carries result 0 (accepted).
    /// </summary>
    private async Task EnrollAsync(Connection conn, byte[] args)
    {
        const ushort enrollEvent = 8;
        for (var i = 0; i < 6; i++) await conn.SendAsync(500, enrollEvent, 0, [0, 0]);
        var (userId, finger) = (ReadStr(args.AsSpan(0, 24)), args[24]);
        if (finger <= 9)
            lock (_gate)
            {
                var uid = _users.First(u => u.UserId == userId).Uid;
                _fingers.RemoveAll(f => f.Uid == uid && f.Finger == finger);
                _fingers.Add(new ClockFinger(uid, finger, Text.GetBytes($"template of {userId}, finger {finger}")));
            }
        await conn.SendAsync(500, enrollEvent, 0, [0, 0]);
    }

    private (int, byte[]) RemoveFinger(int uid, int finger) =>
        _fingers.RemoveAll(f => f.Uid == uid && f.Finger == finger) > 0 ? (2000, []) : (2001, []);

    private void Upsert(ClockUser user)
    {
        _users.RemoveAll(u => u.Uid == user.Uid);
        _users.Add(user);
    }

    /// <summary>[u32 users, records, templates sizes][73-byte users][8-byte records {2, uid, 16+finger, offset}][u16 length + template].</summary>
    private (int, byte[]) SaveTemplates(byte[] b)
    {
        var userLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(b);
        var recLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4));
        for (var o = 12; o + 73 <= 12 + userLen; o += 73)
            Upsert(ParseUser(b.AsSpan(o + 1, 72)));
        var templates = 12 + userLen + recLen;
        for (var o = 12 + userLen; o + 8 <= templates; o += 8)
        {
            var uid = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o + 1));
            var finger = b[o + 3] - 16;
            var at = templates + (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o + 4));
            var len = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
            _fingers.RemoveAll(f => f.Uid == uid && f.Finger == finger);
            _fingers.Add(new ClockFinger(uid, finger, b.AsSpan(at + 2, len).ToArray()));
        }
        return (2000, []);
    }

    // 72 bytes: uid u16 | privilege | password 8 | name 24 | card u32 @35 | group 7 @40 | user id 24 @48.
    private static byte[] UserRecord(ClockUser u)
    {
        var r = new byte[72];
        BinaryPrimitives.WriteUInt16LittleEndian(r, (ushort)u.Uid);
        r[2] = (byte)u.Privilege;
        Str(r.AsSpan(3, 8), u.Password);
        Str(r.AsSpan(11, 24), u.Name);
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(35), u.Card);
        Str(r.AsSpan(40, 7), u.Group);
        Str(r.AsSpan(48, 24), u.UserId);
        return r;
    }

    private static ClockUser ParseUser(ReadOnlySpan<byte> r) => new(
        BinaryPrimitives.ReadUInt16LittleEndian(r), ReadStr(r.Slice(48, 24)), ReadStr(r.Slice(11, 24)), r[2],
        BinaryPrimitives.ReadUInt32LittleEndian(r[35..]), ReadStr(r.Slice(3, 8)), ReadStr(r.Slice(40, 7)));

    // 40 bytes: uid u16 | user id 24 | verify @26 | time u32 @27 | state @31.
    private byte[] PunchRecord(ClockPunch p)
    {
        var r = new byte[40];
        BinaryPrimitives.WriteUInt16LittleEndian(r, (ushort)(_users.FirstOrDefault(u => u.UserId == p.UserId)?.Uid ?? 0));
        Str(r.AsSpan(2, 24), p.UserId);
        r[26] = (byte)p.Verify;
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(27), EncodeTime(p.Time));
        r[31] = (byte)p.State;
        return r;
    }

    // u16 size including this 6-byte head | u16 uid | finger | valid | template.
    private static byte[] FingerRecord(ClockFinger f)
    {
        var r = new byte[6 + f.Template.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(r, (ushort)r.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(2), (ushort)f.Uid);
        r[4] = (byte)f.Finger;
        r[5] = 1;
        f.Template.CopyTo(r, 6);
        return r;
    }

    private static void Str(Span<byte> dest, string s) =>
        Text.GetBytes(s).AsSpan(0, Math.Min(Text.GetByteCount(s), dest.Length)).CopyTo(dest);

    private static string ReadStr(ReadOnlySpan<byte> s)
    {
        var z = s.IndexOf((byte)0);
        return Text.GetString(z < 0 ? s : s[..z]);
    }

    private static byte[] U32(uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        return b;
    }

    // Seconds since 2000-01-01 counting every month as 31 days.
    private static uint EncodeTime(DateTime t) =>
        (uint)(((((t.Year % 100) * 12 * 31 + (t.Month - 1) * 31 + t.Day - 1) * 24 + t.Hour) * 60 + t.Minute) * 60 + t.Second);

    private static DateTime DecodeTime(uint v) =>
        new(2000 + (int)(v / (31 * 12 * 86400)), (int)(v / (31 * 86400) % 12) + 1, (int)(v / 86400 % 31) + 1,
            (int)(v / 3600 % 24), (int)(v / 60 % 60), (int)(v % 60));

    /// <summary>
    /// What the client must send with 1102: the key's 32 bits reversed plus the session, bytes XORed
    /// with "ZKSO", its two 16-bit halves swapped, XORed with the tick byte, which replaces byte 2.
    /// </summary>
    private static byte[] CommKeyPayload(int key, ushort session, byte ticks)
    {
        uint reversed = 0;
        for (var i = 0; i < 32; i++)
            if ((key & (1 << i)) != 0) reversed |= 1u << (31 - i);
        var k = U32(reversed + session);
        byte[] z = [(byte)(k[0] ^ 'Z'), (byte)(k[1] ^ 'K'), (byte)(k[2] ^ 'S'), (byte)(k[3] ^ 'O')];
        return [(byte)(z[2] ^ ticks), (byte)(z[3] ^ ticks), ticks, (byte)(z[1] ^ ticks)];
    }

    private static ushort Checksum(byte[] p)
    {
        uint sum = 0;
        for (var i = 0; i + 1 < p.Length; i += 2) sum += BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(i));
        if (p.Length % 2 == 1) sum += p[^1];
        while (sum > 0xFFFF) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }
}
