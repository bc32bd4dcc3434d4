/*
 * Pairs a device reply code with its optional payload bytes.
 */
namespace CyriLin.Drivers.ZKTeco;

public readonly record struct ZkReply(ushort Code, byte[]? Data)
{
    /// <summary>
    /// Only these four codes count as success; any other is failure.
    /// </summary>
    public bool IsOk => Code is 1500 or 1501 or 2000 or 2002;
}
