namespace CyriLin.Core.Entities;

/// <summary>
/// Protocolo por el que se habla con un dispositivo.
/// </summary>
public enum DeviceProtocol
{
    /// <summary>Conexión TCP directa al dispositivo.</summary>
    Tcp = 0,

    /// <summary>El dispositivo envía los marcajes por Internet (PUSH).</summary>
    Push = 1,
}
