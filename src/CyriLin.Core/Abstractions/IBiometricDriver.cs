namespace CyriLin.Core.Abstractions;

/// <summary>
/// Fábrica y ficha técnica de un driver para una familia de dispositivos:
/// nombre, fabricante, puerto por defecto y capacidades, más la creación de
/// la conexión al dispositivo.
/// </summary>
public interface IBiometricDriver
{
    string Id { get; }
    string DisplayName { get; }
    string Vendor { get; }
    int DefaultPort { get; }
    /// <summary>
    /// These are the family's capabilities; each created device also exposes its own Capabilities.
    /// </summary>
    BiometricCapabilities Capabilities { get; }

    IBiometricDevice Create();
}
