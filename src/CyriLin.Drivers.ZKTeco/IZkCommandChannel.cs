namespace CyriLin.Drivers.ZKTeco;

/// <summary>
/// Raw command access to a connected ZKTeco device, for the work the <c>IBiometricDevice</c>
/// contract does not cover (writing users and templates, enrolling on the device).
/// </summary>
public interface IZkCommandChannel
{
    /// <summary>Size of the device's user record (28 or 72), learned when users are read; 0 before.</summary>
    int UserPacketSize { get; }

    Task<ZkReply> SendCommandAsync(ushort command, byte[] data, CancellationToken ct = default);

    Task<byte[]> ReadLargeDataAsync(ushort command, byte[] data, CancellationToken ct = default);

    Task<byte[]> ReceiveEventAsync(TimeSpan timeout, CancellationToken ct = default);
}
