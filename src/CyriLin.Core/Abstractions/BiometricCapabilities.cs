namespace CyriLin.Core.Abstractions;

/// <summary>
/// Capacidades de lectura y escritura de un dispositivo: los métodos de
/// verificación que admite y las operaciones que soporta.
/// </summary>
[Flags]
public enum BiometricCapabilities
{
    None = 0,
    Fingerprint = 1 << 0,
    Face = 1 << 1,
    Card = 1 << 2,
    Password = 1 << 3,
    Palm = 1 << 4,

    /// <summary>
    /// Operation flags start at bit 8, and bits 5–7 stay unused between the two groups.
    /// </summary>
    ReadUsers = 1 << 8,
    ReadAttendance = 1 << 9,
    ClearAttendance = 1 << 10,
    WriteUsers = 1 << 11,
    DeleteUsers = 1 << 12,
    RemoteEnroll = 1 << 13,
    SetTime = 1 << 14,
    /// <summary>Reads serial number, model, firmware and counters.</summary>
    DeviceInfo = 1 << 15,
    Photos = 1 << 16,
    /// <summary>Master cards are kept on the device itself.</summary>
    MastercardsOnDevice = 1 << 17,
}
