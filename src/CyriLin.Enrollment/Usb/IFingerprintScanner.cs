namespace CyriLin.Enrollment.Usb;

/// <summary>
/// Abstracción del ENROLAMIENTO POR USB: registrar = capturar VARIAS muestras del MISMO dato → se
/// COMBINAN en UNA SOLA plantilla (<see cref="Merge"/>) → se verifica comparando plantillas
/// (<see cref="Match"/>) → se registra en el device de asistencia como una plantilla normal.
/// </summary>
public interface IFingerprintScanner : IDisposable
{
    /// <summary>Estado legible del ciclo (cargando / listo / desconectado…).</summary>
    string Status { get; }

    /// <summary>True si el lector está abierto y listo para capturar.</summary>
    bool IsReady { get; }

    /// <summary>Captura UNA plantilla (null si el operador canceló o se agotó el tiempo).</summary>
    Task<byte[]?> CaptureAsync(CancellationToken ct);

    /// <summary>Combina tres plantillas en una sola maestra (null si falla).</summary>
    byte[]? Merge(byte[] first, byte[] second, byte[] third);

    /// <summary>Compara dos plantillas y devuelve su grado de similitud.</summary>
    int Match(byte[] a, byte[] b);
}
