using System.Buffers.Binary;
using System.Text;
using CyriLin.Core.Localization;
using CyriLin.Enrollment.Abstractions;

namespace CyriLin.Enrollment.Adapters.ZKTeco;

internal sealed record ZkUserRecord(
    int Uid, string UserId, string Name, int Privilege,
    string Password, long Card, string GroupId);

internal sealed record ZkFingerRecord(int Uid, int FingerIndex, int Flag, byte[] Template);

/// <summary>Binary serialisers for the ZK commands. Offsets and widths live here only.</summary>
internal static partial class ZkCodec
{
    // lossless single-byte round trip
    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// Eight bytes: fct then ext, each a little-endian Int32. For example, fct 1 and ext 0 give 01
    /// 00 00 00 00 00 00 00.
    /// </summary>
    public static byte[] FctArgs(int fct, int ext = 0)
    {
        var a = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(a, fct);
        BinaryPrimitives.WriteInt32LittleEndian(a.AsSpan(4), ext);
        return a;
    }

    /// <summary>
    /// Zero-fills the whole field, then copies at most dest.Length bytes. A value that fills the
    /// field has no zero terminator, and a 10-character name in an 8-byte field keeps only its
    /// first 8.
    /// </summary>
    static void Str(Span<byte> dest, string? s)
    {
        dest.Clear();
        if (string.IsNullOrEmpty(s))
        {
            return;
        }

        var b = Latin1.GetBytes(s);
        b.AsSpan(0, Math.Min(b.Length, dest.Length)).CopyTo(dest);
    }

    /// <summary>
    /// Reads up to the first zero byte, or the whole field when there is none, then trims
    /// whitespace.
    /// </summary>
    static string ReadStr(ReadOnlySpan<byte> src)
    {
        var end = src.IndexOf((byte)0);
        return Latin1.GetString(end < 0 ? src : src[..end]).Trim();
    }

    /// <summary>Card on the wire is 32 bits: anything that does not fit becomes 0.</summary>
    internal static uint Card32(long card) => card is <= 0 or > uint.MaxValue ? 0u : (uint)card;

    // ── users ───────────────────────────────────────────────────────────────

    public static byte[] EncodeUser(ZkUserRecord u, int packetSize)
    {
        // Any packetSize other than 28 is encoded with the 72-byte layout.
        if (packetSize == 28)
        {
            // uid u16 | privilege b | password s5 | name s8
            // | card u32 | zero | group b | 2 pad | user_id u32.
            var p28 = new byte[28];
            BinaryPrimitives.WriteUInt16LittleEndian(p28, (ushort)u.Uid);
            p28[2] = (byte)u.Privilege;
            Str(p28.AsSpan(3, 5), u.Password);
            Str(p28.AsSpan(8, 8), u.Name);
            BinaryPrimitives.WriteUInt32LittleEndian(p28.AsSpan(16), Card32(u.Card));
            // group: the clock stores it as number (byte); map it or default 0.
            p28[21] = (byte)(int.TryParse(u.GroupId, out var g) ? g : 0);
            BinaryPrimitives.WriteUInt16LittleEndian(p28.AsSpan(22), 0);
            // Throws ArgumentException for a non-numeric user id, so no packet is produced for
            // that user.
            BinaryPrimitives.WriteUInt32LittleEndian(p28.AsSpan(24), NumericUserId(u.UserId));
            return p28;
        }

        // setuser (72): <HB8s24sIB7sx24s
        var p = new byte[72];
        BinaryPrimitives.WriteUInt16LittleEndian(p, (ushort)u.Uid);
        p[2] = (byte)u.Privilege;
        Str(p.AsSpan(3, 8), u.Password);
        Str(p.AsSpan(11, 24), u.Name);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(35), Card32(u.Card));
        // An empty group is sent as "1".
        Str(p.AsSpan(40, 7), string.IsNullOrEmpty(u.GroupId) ? "1" : u.GroupId);
        Str(p.AsSpan(48, 24), u.UserId);
        return p;
    }

    /// <summary>28-byte firmware stores the user id as a number.</summary>
    public static uint NumericUserId(string userId)
    {
        if (!uint.TryParse(userId, out var id))
        {
            throw new ArgumentException(L.F("Este reloj (firmware de 28 bytes) solo acepta códigos numéricos; '{0}' no lo es.", userId));
        }

        return id;
    }

    /// <summary>
    /// Records are fixed-size and a trailing partial record is ignored. For example, 100 bytes at
    /// size 28 yields 3 users.
    /// </summary>
    public static List<ZkUserRecord> DecodeUsers(byte[] data, int packetSize)
    {
        var list = new List<ZkUserRecord>();
        var span = data.AsSpan();
        for (int o = 0; o + packetSize <= span.Length; o += packetSize)
        {
            var p = span.Slice(o, packetSize);
            ushort uid = BinaryPrimitives.ReadUInt16LittleEndian(p);
            if (packetSize == 28)
            {
                // card u32 @16, group b @21, user_id u32 @24.
                uint userId = BinaryPrimitives.ReadUInt32LittleEndian(p[24..]);
                // On 28-byte firmware the group comes back as its decimal number, so byte 5 gives
                // "5".
                string groupId = p[21].ToString();
                list.Add(new ZkUserRecord(uid, userId.ToString(), ReadStr(p.Slice(8, 8)),
                    p[2], ReadStr(p.Slice(3, 5)), BinaryPrimitives.ReadUInt32LittleEndian(p[16..]), groupId));
                continue;
            }

            list.Add(new ZkUserRecord(uid, ReadStr(p.Slice(48, 24)), ReadStr(p.Slice(11, 24)),
                p[2], ReadStr(p.Slice(3, 8)), BinaryPrimitives.ReadUInt32LittleEndian(p[35..]),
                ReadGroup72(p)));
        }
        return list;
    }

    public static List<ZkFingerRecord> DecodeFingers(byte[] data)
    {
        // Each template is written as u16 size (including the 6-byte header)
        // u16 uid b fid b valid then the raw template.
        var list = new List<ZkFingerRecord>();
        var span = data.AsSpan();
        int o = 0;
        while (o + 6 <= span.Length)
        {
            int size = BinaryPrimitives.ReadUInt16LittleEndian(span[o..]);
            // A size below 6 would not move the offset past the header, so it also ends the loop.
            if (size < 6 || o + size > span.Length)
            {
                break; // padding / end of real data
            }
            int uid = BinaryPrimitives.ReadUInt16LittleEndian(span[(o + 2)..]);
            int fid = span[o + 4];
            int valid = span[o + 5];
            // A size of 518 gives a 512-byte template.
            list.Add(new ZkFingerRecord(uid, fid, valid, span.Slice(o + 6, size - 6).ToArray()));
            o += size;
        }
        return list;
    }

    // ── SAVE_USERTEMPS ─────────────────────────────────────────────────────

    /// <summary>
    /// data = 12-byte LE sizes (user / record / template lengths) + repacked
    /// users + 8-byte template records + template values.
    /// </summary>
    public static byte[] BuildSaveUserTemps(
        IReadOnlyList<(ZkUserRecord user, IReadOnlyList<ZkFingerRecord> fingers)> items, int packetSize)
    {
        using var userdata = new MemoryStream();
        using var recdata = new MemoryStream();
        using var tmpdata = new MemoryStream();
        foreach (var (u, fingers) in items)
        {
            // the user is repacked with its own packet type (29 bytes on 28-byte firmware, 73 otherwise).
            userdata.Write(packetSize == 28 ? Repack29(u) : Repack73(u));
            // A user with no fingers still contributes its user packet but adds no records.
            foreach (var f in fingers)
            {
                var rec = new byte[8];
                rec[0] = 2;
                BinaryPrimitives.WriteUInt16LittleEndian(rec.AsSpan(1), (ushort)u.Uid);
                // Slot 3 goes out as 19.
                rec[3] = (byte)(16 + f.FingerIndex); // fingerID on the wire is 16 + slot
                // This is the offset of the template's 2-byte length prefix within the template
                // section. It is taken before the prefix is written.
                BinaryPrimitives.WriteUInt32LittleEndian(rec.AsSpan(4), (uint)tmpdata.Length);
                recdata.Write(rec);

                var tmp = new byte[2];
                BinaryPrimitives.WriteUInt16LittleEndian(tmp, (ushort)f.Template.Length);
                tmpdata.Write(tmp);
                tmpdata.Write(f.Template);
            }
        }

        // The sizes go first in the output but are only known once all three streams are filled,
        // so they are built last.
        var sizes = new byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(sizes, (uint)userdata.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(sizes.AsSpan(4), (uint)recdata.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(sizes.AsSpan(8), (uint)tmpdata.Length);

        var result = new List<byte>();
        result.AddRange(sizes);
        result.AddRange(userdata.ToArray());
        result.AddRange(recdata.ToArray());
        result.AddRange(tmpdata.ToArray());
        return result.ToArray();
    }

    /// <summary>
    /// Throws through NumericUserId when the user id is not numeric, just as the 28-byte path of
    /// EncodeUser does.
    /// </summary>
    static byte[] Repack29(ZkUserRecord u)
    {
        // type b | uid u16 | privilege b | password s5 | name s8 | card u32 | zero | group b | 2 pad | user_id u32
        var p = new byte[29];
        p[0] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(1), (ushort)u.Uid);
        p[3] = (byte)u.Privilege;
        Str(p.AsSpan(4, 5), u.Password);
        Str(p.AsSpan(9, 8), u.Name);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(17), Card32(u.Card));
        // group as a number byte, 0 when it does not parse.
        p[22] = (byte)(int.TryParse(u.GroupId, out var g) ? g : 0);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(25), NumericUserId(u.UserId));
        return p;
    }

    static byte[] Repack73(ZkUserRecord u)
    {
        // type b | uid u16 | privilege b | password s8 | name s24 | card u32 | b | group s7 | pad | user_id s24
        var p = new byte[73];
        p[0] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(1), (ushort)u.Uid);
        p[3] = (byte)u.Privilege;
        Str(p.AsSpan(4, 8), u.Password);
        Str(p.AsSpan(12, 24), u.Name);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(36), Card32(u.Card));
        p[40] = 1;
        Str(p.AsSpan(41, 7), string.IsNullOrEmpty(u.GroupId) ? "1" : u.GroupId);
        Str(p.AsSpan(49, 24), u.UserId);
        return p;
    }

    /// <summary>
    /// An empty password becomes null. Card and group pass through as read.
    /// </summary>
    public static EnrollmentUser ToEnrollmentUser(ZkUserRecord r) =>
        new(r.UserId, r.Name, r.Privilege, string.IsNullOrEmpty(r.Password) ? null : r.Password,
            r.Card, r.GroupId);
}
