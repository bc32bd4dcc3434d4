using CyriLin.Core.Abstractions;

namespace CyriLin.Enrollment.Abstractions;

/// <summary>Tipo de dato biométrico.</summary>
public enum BiometricType { Fingerprint = 1, Face = 2, Palm = 3, Template = 4 }

/// <summary>
/// Contrato de ENROLAMIENTO biométrico, estable e independiente del hardware. Cada driver lo implementa
/// con sus propios medios para inscribir huellas/rostros.
///
/// Niveles:
///  - Datos/equipo: usuarios y plantillas biométricas (leer/subir/borrar).
///  - On-device: inscribir un dedo colocándolo en el lector del propio equipo (<c>EnrollOnDeviceAsync</c>).
/// </summary>
public interface IBiometricEnrollment
{
    /// <summary>
    /// Describes what this driver's device supports, so callers can check it before using the data
    /// or on-device operations.
    /// </summary>
    EnrollmentCapabilities Capabilities { get; }

    /// <summary>Lista los usuarios del device.</summary>
    Task<IReadOnlyList<EnrollmentUser>> GetUsersAsync(CancellationToken ct = default);
    /// <summary>Crea o actualiza un usuario en el device (nombre/privilegios/tarjeta/contraseña).</summary>
    Task UpsertUserAsync(EnrollmentUser user, CancellationToken ct = default);
    /// <summary>Borra un usuario y sus plantillas del device.</summary>
    Task DeleteUserAsync(string userId, CancellationToken ct = default);

    /// <summary>Plantillas biométricas de un tipo.</summary>
    Task<IReadOnlyList<BiometricTemplate>> GetTemplatesAsync(BiometricType type, CancellationToken ct = default);
    /// <summary>Sube un lote de plantillas explícitas (ya capturadas por USB, o previamente descargadas).</summary>
    Task UploadTemplatesAsync(IReadOnlyList<BiometricTemplate> templates, CancellationToken ct = default);
    /// <summary>Borra plantillas; si <paramref name="index"/> es null, todas las del tipo de ese usuario.</summary>
    Task DeleteTemplatesAsync(string userId, BiometricType type, int? index = null, CancellationToken ct = default);

    /// <summary>
    /// Inscripción NATIVA en el device: arranca la captura de un dedo/rostro ("coloque el dedo"), reporta
    /// el progreso y devuelve el resultado con las plantillas obtenidas.
    /// </summary>
    Task<EnrollOutcome> EnrollOnDeviceAsync(string userId, BiometricType type, int index,
        IProgress<EnrollProgress>? progress = null, CancellationToken ct = default);
}

/// <summary>Etapas del enrolment on-device, reportadas como progreso (para mostrar en UI).</summary>
public enum EnrollStage
{
    /// <summary>
    /// WaitingForSample, SampleAccepted and SampleRejected describe single samples and can repeat
    /// during one capture.
    /// </summary>
    WaitingForSample,   // "Coloque el dedo sobre el lector"
    SampleAccepted,     // El device aceptó la muestra
    SampleRejected,     // El device rechazó la muestra
    /// <summary>
    /// From here on, each stage tells how the whole capture ended: with a template, a duplicate
    /// finger, a timeout, an operator cancel or another failure.
    /// </summary>
    Completed,          // Plantilla lista en el device
    Duplicate,          // El mismo dedo ya estaba inscrito
    TimedOut,           // El device no respondió a tiempo
    Cancelled,          // El operador canceló
    Failed,             // Cualquier otro fallo del device
}
