using CyriLin.Core.Entities;

namespace CyriLin.Core.Abstractions;

/// <summary>
/// Contrato de TODA conexión a un dispositivo biométrico, sea cual fuere el
/// protocolo. <see cref="Capabilities"/> indica qué operaciones soporta.
/// </summary>
public interface IBiometricDevice : IAsyncDisposable
{
    string DriverId { get; }
    string Vendor { get; }
    BiometricCapabilities Capabilities { get; }
    bool IsConnected { get; }

    Task ConnectAsync(DeviceConnectionOptions options, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);

    /// <summary>
    /// Beyond connecting, each operation pairs with a Capabilities flag, such as ReadUsers for
    /// GetUsersAsync, ClearAttendance for ClearAttendanceAsync and SetTime for SetTimeAsync.
    /// </summary>
    Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken ct = default);
    Task<IReadOnlyList<BiometricUser>> GetUsersAsync(CancellationToken ct = default);
    Task<IReadOnlyList<AttendancePunch>> GetAttendanceAsync(CancellationToken ct = default);
    Task ClearAttendanceAsync(CancellationToken ct = default);
    /// <summary>
    /// The time is given as local time, not UTC.
    /// </summary>
    Task SetTimeAsync(DateTime localTime, CancellationToken ct = default);
}
