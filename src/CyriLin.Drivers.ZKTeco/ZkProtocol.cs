using System.Buffers.Binary;
using System.Text;
using CyriLin.Core.Localization;

namespace CyriLin.Drivers.ZKTeco;

internal static class ZkProtocol
{
    /// <summary>Prefijo mágico del framing TCP ZKTeco (seguido de la longitud del paquete).</summary>
    public static readonly byte[] TcpMagic = [0x50, 0x50, 0x82, 0x7D];

    /// <summary>Tamaño fijo de la cabecera de un paquete ZKTeco.</summary>
    public const int HeaderSize = 8;

    /// <summary>Checksum del protocolo ZK: suma en complemento a uno de palabras LE de 16 bits.</summary>
    public static ushort Checksum(ReadOnlySpan<byte> p)
    {
        // Carries are folded back by subtracting 0xFFFF, so the sum never exceeds 0xFFFF.
        long sum = 0;
        int i = 0;
        for (; i + 1 < p.Length; i += 2)
        {
            sum += BinaryPrimitives.ReadUInt16LittleEndian(p[i..]);
            if (sum > 0xFFFF)
                sum -= 0xFFFF;
        }

        // An odd trailing byte is added as a low byte on its own.
        if (i < p.Length)
            sum += p[^1];

        while (sum > 0xFFFF)
            sum -= 0xFFFF;

        // The complement of a long is negative, so it is raised back into ushort range before the
        // cast.
        long r = ~sum;
        while (r < 0)
            r += 0xFFFF;
        return (ushort)r;
    }

    /// <summary>Construye un paquete ZK (cabecera de 8 bytes + datos) con checksum calculado.</summary>
    public static byte[] BuildPacket(ushort command, ushort sessionId, ushort replyId, ReadOnlySpan<byte> data)
    {
        var p = new byte[HeaderSize + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(0), command);
        // The checksum field must be zero while the checksum is computed over the whole packet.
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(4), sessionId);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6), replyId);
        data.CopyTo(p.AsSpan(HeaderSize));
        // This must run after the data copy so the checksum covers the payload.
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), Checksum(p));
        return p;
    }

    /// <summary>Envuelve un paquete ZK en el framing TCP: magic 50 50 82 7D + longitud (u32 LE) + paquete.</summary>
    public static byte[] WrapTcp(byte[] packet)
    {
        var r = new byte[TcpMagic.Length + 4 + packet.Length];
        TcpMagic.CopyTo(r, 0);
        // The length counts only the ZK packet, not the 8-byte magic and length prefix.
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(4), (uint)packet.Length);
        packet.CopyTo(r, 8);
        return r;
    }

    /// <summary>Decodifica una fecha empaquetada en ZK. Si la codificación resulta inválida, devuelve <see cref="DateTime.MinValue"/>.</summary>
    public static DateTime DecodeTime(uint t)
    {
        int second = (int)(t % 60);
        t /= 60;
        int minute = (int)(t % 60);
        t /= 60;
        int hour = (int)(t % 24);
        t /= 24;
        // Every month is treated as 31 days, so impossible dates such as 30 February fall into the
        // catch.
        int day = (int)(t % 31) + 1;
        t /= 31;
        int month = (int)(t % 12) + 1;
        t /= 12;
        int year = (int)t + 2000;
        try
        {
            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
        }
        catch (ArgumentOutOfRangeException)
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// This is the inverse of DecodeTime, e.g. 2000-01-02 00:00:00 gives 86400. Only the year
    /// modulo 100 is kept, so 2100 encodes like 2000.
    /// </summary>
    public static uint EncodeTime(DateTime t)
        => (uint)((((t.Year % 100) * 12 * 31 + ((t.Month - 1) * 31) + t.Day - 1) * (60 * 60 * 24))
                  + ((t.Hour * 60 + t.Minute) * 60) + t.Second);

    public static string ReadString(ReadOnlySpan<byte> s)
    {
        int z = s.IndexOf((byte)0);
        if (z >= 0)
            s = s[..z];
        return Encoding.Latin1.GetString(s).Trim();
    }

    public sealed record RawUser(int Uid, string UserId, string Name, int Privilege, string Password, uint Card, string Group);

    /// <summary>
    /// Payload of the auth command (1102): the comm key with its 32 bits reversed, plus the
    /// session id, XORed with "ZKSO", its two halves swapped, then XORed with the low byte of
    /// <paramref name="ticks"/>, which also replaces byte 2.
    /// </summary>
    public static byte[] MakeCommKey(int key, ushort session, int ticks = 50)
    {
        uint k = 0;
        for (int i = 0; i < 32; i++)
            k = (k << 1) | (((uint)key >> i) & 1);
        k += session;

        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, k);
        byte[] x = [(byte)(b[2] ^ 'S'), (byte)(b[3] ^ 'O'), (byte)(b[0] ^ 'Z'), (byte)(b[1] ^ 'K')];
        var t = (byte)(ticks & 0xFF);
        return [(byte)(x[0] ^ t), (byte)(x[1] ^ t), t, (byte)(x[3] ^ t)];
    }

    /// <summary>
    /// Parsea la tabla de usuarios con el tamaño de registro indicado (28 o 72 bytes); un resto
    /// menor que un registro se ignora.
    /// 72: uid u16 | privilege b | password s8 | name s24 | card u32 @35 | group s7 @40 | user id s24 @48.
    /// 28: uid u16 | privilege b | password s5 | name s8 | card u32 @16 | group b @21 | user id u32 @24.
    /// </summary>
    public static List<RawUser> ParseUsers(ReadOnlySpan<byte> data, int size)
    {
        var users = new List<RawUser>();
        for (int o = 0; o + size <= data.Length; o += size)
        {
            var p = data.Slice(o, size);
            int uid = BinaryPrimitives.ReadUInt16LittleEndian(p);
            users.Add(size == 28
                ? new RawUser(uid, BinaryPrimitives.ReadUInt32LittleEndian(p[24..]).ToString(), ReadString(p.Slice(8, 8)),
                    p[2], ReadString(p.Slice(3, 5)), BinaryPrimitives.ReadUInt32LittleEndian(p[16..]), p[21].ToString())
                : new RawUser(uid, ReadString(p.Slice(48, 24)), ReadString(p.Slice(11, 24)),
                    p[2], ReadString(p.Slice(3, 8)), BinaryPrimitives.ReadUInt32LittleEndian(p[35..]), ReadString(p.Slice(40, 7))));
        }
        return users;
    }

    public sealed record RawAttendance(int Uid, string UserId, DateTime Timestamp, int Verify, int State, int WorkCode);

    /// <summary>
    /// Parsea el bloque de marcas de asistencia con el tamaño de registro indicado:
    /// 40 bytes, 8 bytes o 16 bytes.
    /// </summary>
    public static List<RawAttendance> ParseAttendance(ReadOnlySpan<byte> data, int recordSize,
        IReadOnlyDictionary<int, string> userIdByUid)
    {
        var logs = new List<RawAttendance>();
        // Trailing bytes shorter than one record are ignored. If not even one record fits, an
        // unsupported size returns an empty list instead of throwing.
        for (int o = 0; o + recordSize <= data.Length; o += recordSize)
        {
            var rec = data.Slice(o, recordSize);
            switch (recordSize)
            {
                case 8:
                {
                    int uid = BinaryPrimitives.ReadUInt16LittleEndian(rec);
                    var ts = DecodeTime(BinaryPrimitives.ReadUInt32LittleEndian(rec[3..]));
                    // A uid with no known user falls back to the uid as text.
                    string userId = userIdByUid.TryGetValue(uid, out var u) ? u : uid.ToString();
                    logs.Add(new RawAttendance(uid, userId, ts, rec[2], rec[7], 0));
                    break;
                }
                case 16:
                {
                    uint userId = BinaryPrimitives.ReadUInt32LittleEndian(rec);
                    var ts = DecodeTime(BinaryPrimitives.ReadUInt32LittleEndian(rec[4..]));
                    int workCode = (int)BinaryPrimitives.ReadUInt32LittleEndian(rec[12..]);
                    logs.Add(new RawAttendance(0, userId.ToString(), ts, rec[8], rec[9], workCode));
                    break;
                }
                case 40:
                {
                    int uid = BinaryPrimitives.ReadUInt16LittleEndian(rec);
                    string userId = ReadString(rec.Slice(2, 24));
                    var ts = DecodeTime(BinaryPrimitives.ReadUInt32LittleEndian(rec[27..]));
                    logs.Add(new RawAttendance(uid, userId, ts, rec[26], rec[31], 0));
                    break;
                }
                default:
                    throw new ArgumentException(L.F("Tamaño de registro de marca no soportado: {0}", recordSize));
            }
        }

        return logs;
    }

    /// <summary>
    /// Estima el tamaño de registro a partir del total de bytes y número de registros, contra los candidatos conocidos.
    /// </summary>
    public static int GuessRecordSize(int totalBytes, int count, int[] candidates)
    {
        // The && check skips the division when count is zero. Example: 160 bytes in 10 records
        // gives 16.
        if (count > 0 && totalBytes % count == 0 && candidates.Contains(totalBytes / count))
            return totalBytes / count;
        // Otherwise the largest candidate that divides the total wins. Example: 160 bytes with
        // count 7 gives 40 from {40, 16, 8}.
        foreach (var c in candidates.OrderByDescending(x => x))
            if (totalBytes % c == 0)
                return c;
        return candidates[^1];
    }
}
