namespace CyriLin.Enrollment.Adapters.ZKTeco;

internal static partial class ZkCodec
{
    /// <summary>The 7-byte group field at offset 40 of a 72-byte user record, as text ("1" by default on the clock).</summary>
    static string ReadGroup72(ReadOnlySpan<byte> p) => ReadStr(p.Slice(40, 7));
}
