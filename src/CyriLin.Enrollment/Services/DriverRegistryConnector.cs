/*
 * Resolves the device's driver by its DriverId, creates a device instance and connects it using
 * the host, port, comm key, credentials, serial number and id stored for that device, plus the
 * optional timeout. On success the caller gets the connected instance and becomes responsible for
 * disposing it.
 */
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;

namespace CyriLin.Enrollment.Services;

/// <summary>Conector que crea el driver del dispositivo desde el registro y lo conecta.</summary>
public sealed class DriverRegistryConnector(DriverRegistry drivers, TimeSpan? timeout = null) : IDeviceConnector
{
    public async Task<IBiometricDevice> ConnectAsync(Device device, CancellationToken ct = default)
    {
        var driver = drivers.Get(device.DriverId);
        var dev = driver.Create();
        try
        {
            await dev.ConnectAsync(new DeviceConnectionOptions(
                device.Host, device.Port, device.CommKey,
                device.UserName, device.Password, timeout,
                device.SerialNumber, device.Id), ct);
            return dev;
        }
        catch
        {
            // If connecting fails or is cancelled, the instance is disposed before the exception
            // is rethrown, so a failed connection leaves no open instance behind.
            await dev.DisposeAsync();
            throw;
        }
    }
}
