namespace CyriLin.Enrollment.Adapters.ZKTeco;

/// <summary>
/// Códigos de comando del protocolo TCP de ZKTeco para GESTIÓN de datos del device (NO logs):
/// usuarios, plantillas biométricas y control del lector. Aislados en el adaptador.
/// </summary>
internal static class ZkEnrollCommands
{
    // Solicitud de un fichero de datos del device (se contesta con PrepareData/Data/FreeData).
    public const ushort DbRrq = 7;       // CMD_DB_RRQ

    // Usuarios y plantillas.
    public const ushort UserWrq = 8;      // CMD_USER_WRQ    — crear/actualizar usuarios
    /// <summary>
    /// These numbers are fixed by the terminal's wire protocol, so changing any value breaks
    /// communication with the device.
    /// </summary>
    public const ushort UserTempRrq = 9;   // CMD_USERTEMP_RRQ — pedir plantillas
    public const ushort DeleteUser = 18;     // CMD_DELETE_USER
    public const ushort DeleteUserTemp = 19; // CMD_DELETE_USERTEMP
    public const ushort StartVerify = 60;    // CMD_STARTVERIFY
    public const ushort StartEnroll = 61;    // CMD_STARTENROLL — capta un dedo como plantilla de un usuario
    public const ushort CancelCapture = 62;  // CMD_CANCELCAPTURE
    public const ushort SaveUserTemps = 110; // CMD_SAVE_USERTEMPS — guarda plantillas en el device
    public const ushort DelUserTempById = 134;// borra una plantilla por id

    // Control del lector.
    public const ushort RegEvent = 500;     // CMD_REG_EVENT  — máscara de eventos
    public const ushort EnableDevice = 1002; // CMD_ENABLEDEVICE
    public const ushort DisableDevice = 1003;// CMD_DISABLEDEVICE
    public const ushort RefreshData = 1013;  // CMD_REFRESHDATA — tras escribir, recarga los datos

    // Transferencia de datos en lotes.
    public const ushort PrepareData = 1500;  // CMD_PREPARE_DATA — inicia un lote de datos
    /// <summary>
    /// Fragments only make sense inside a batch opened by PrepareData, and they arrive in order.
    /// </summary>
    public const ushort Data = 1501;         // CMD_DATA — un fragmento dentro del lote
    /// <summary>
    /// Sent after a batch has been read, so the device frees its buffer for the next transfer.
    /// </summary>
    public const ushort FreeData = 1502;     // CMD_FREE_DATA — libera el buffer de datos del device

    // Respuesta.
    public const ushort AckOk = 2000;       // CMD_ACK_OK — éxito

    // Campos de datos del device.
    public const int FctFingerTmp = 2;  // campo "FINGERTMP" — plantilla de huella
    public const int FctUser = 5;       // campo "USER" — registro de usuario
    /// <summary>
    /// Kept outside the fingerprint index range, so an index alone tells a face template from a
    /// finger.
    /// </summary>
    public const int FaceEnrollIndex = 111; // Índice de plantilla de rostro, separado de los de huellas.

    // Resultados de una captura nativa de plantilla (StartEnroll).
    public const ushort EnrollOk = 0;          // plantilla lista en el device
    /// <summary>
    /// Rejects only the current sample; the device can still ask for more.
    /// </summary>
    public const ushort EnrollMismatch = 4;    // la muestra no coincide con las anteriores
    public const ushort EnrollDuplicate = 5;   // el dedo ya está inscrito
    public const ushort EnrollTimeout = 6;     // el device agotó la espera sin muestra válida
    /// <summary>
    /// Not a final result: keep waiting for the next sample instead of ending the capture.
    /// </summary>
    public const ushort EnrollContinue = 100;  // el device sigue esperando más muestras del mismo dedo
}
