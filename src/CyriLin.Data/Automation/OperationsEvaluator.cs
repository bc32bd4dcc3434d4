
namespace CyriLin.Data.Automation;

/// <param name="Kind">Qué ocurrió.</param>
/// <param name="DeviceId">Lector al que se refiere (0 si es del sistema).</param>
/// <param name="Device">Nombre del lector o etiqueta del sistema.</param>
/// <param name="Message">Texto para la bitácora y el correo.</param>
public sealed record AlertItem(AlertKind Kind, int DeviceId, string Device, string Message);

/// <summary>Lector con su último estado conocido (nulo = sin muestra todavía).</summary>
public sealed record DeviceLiveState(int DeviceId, string Name, bool? Online);
