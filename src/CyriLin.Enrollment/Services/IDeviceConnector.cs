using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;

namespace CyriLin.Enrollment.Services;

/// <summary>
/// Abre y inicializa un dispositivo desde su registro de la BD.
/// </summary>
public interface IDeviceConnector
{
    /// <summary>
    /// Takes the stored Device record and returns it already open and initialized.
    /// </summary>
    Task<IBiometricDevice> ConnectAsync(Device device, CancellationToken ct = default);
}
