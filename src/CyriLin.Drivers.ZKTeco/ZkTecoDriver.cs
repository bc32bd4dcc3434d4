/*
 * Describes ZKTeco clocks reached over TCP to the driver registry: a fixed identity, port 4370, a
 * set of capability flags, and a factory for devices. The Id is read from ZkTcpDevice.Id, so
 * driver and device report the same one.
 */
using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;

namespace CyriLin.Drivers.ZKTeco;

/// <summary>Driver for ZKTeco clocks reached over TCP 4370.</summary>
public sealed class ZkTecoDriver : IBiometricDriver
{
    public string Id => ZkTcpDevice.Id;
    public string DisplayName => L.T("ZKTeco (TCP 4370, huella/rostro/tarjeta)");
    public string Vendor => "ZKTeco";
    public int DefaultPort => 4370;

    public BiometricCapabilities Capabilities =>
        BiometricCapabilities.Fingerprint | BiometricCapabilities.Face | BiometricCapabilities.Card |
        BiometricCapabilities.DeviceInfo | BiometricCapabilities.ReadUsers | BiometricCapabilities.ReadAttendance |
        BiometricCapabilities.ClearAttendance | BiometricCapabilities.SetTime;

    /// <summary>
    /// Each call returns a separate ZkTcpDevice instance.
    /// </summary>
    public IBiometricDevice Create() => new ZkTcpDevice();
}
