/*
 * Holds the English translations for messages raised in the Core, keyed by their full Spanish
 * source text. Lookups use that exact Spanish text, so only exact matches find a translation.
 * Entries cover driver and connection errors, enrolment prompts and step names, sync and
 * attendance progress lines, import validation messages, employee API messages, and mobile-punch
 * checks. Each translation keeps the same numbered placeholders as its key, so the same arguments
 * can fill either text. For example, "{0}: {1} de {2}" becomes "{0}: {1} of {2}".
 */
using System.Collections.Generic;

namespace CyriLin.Core.Localization;

/// <summary>
/// English catalog for messages produced inside the Core: devices, enrolment, attendance, and employees.
/// </summary>
internal static class EnServices
{
    /// <summary>
    /// The dictionary is built once, when the type is initialized. It is exposed as
    /// IReadOnlyDictionary, so callers cannot add or change entries through this field's type. The
    /// dictionary has no custom comparer, so keys match ordinally and case-sensitively. Accents,
    /// quotes, trailing periods and spacing must be identical to the Spanish text used at the call
    /// site. Entries are set through the indexer, so a repeated key replaces the earlier value
    /// instead of throwing. Two different keys can share one English value, as "Reloj {0} no
    /// existe." and "No existe el reloj {0}." do. Format specifiers inside placeholders, such as
    /// {1:yyyy-MM-dd HH:mm:ss}, are copied unchanged into the English text.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>
    {
        // Devices
        ["No hay un driver registrado con id '{0}'."] = "There is no driver registered with id '{0}'.",
        ["ZKTeco (TCP 4370, huella/rostro/tarjeta)"] = "ZKTeco (TCP 4370, fingerprint/face/card)",

        // ZKTeco driver
        ["No se pudo conectar a {0}:{1}. Verifique IP, puerto y red."] = "Could not connect to {0}:{1}. Check the IP address, port and network.",
        ["El reloj rechazó la contraseña de comunicación (Comm Key)."] = "The clock rejected the communication password (Comm Key).",
        ["El reloj respondió {0} al conectar."] = "The clock replied {0} when connecting.",
        ["El reloj no permitió borrar las marcas."] = "The clock did not allow clearing the punches.",
        ["El reloj no aceptó la hora."] = "The clock did not accept the time.",
        ["El reloj informó {0} usuarios pero no entregó la tabla."] = "The clock reported {0} users but did not send the table.",
        ["No hay conexión con el reloj."] = "There is no connection to the clock.",
        ["El reloj no permitió leer los datos (4991). Salga del menú del reloj e intente de nuevo."] = "The clock did not allow reading the data (4991). Exit the clock's menu and try again.",
        ["El reloj no entregó los datos (respuesta {0}, {1} bytes)."] = "The clock did not send the data (reply {0}, {1} bytes).",
        ["Error leyendo bloque de datos (respuesta {0})."] = "Error reading data block (reply {0}).",
        ["Paquete inesperado {0} durante la descarga."] = "Unexpected packet {0} during download.",
        ["Fin de bloque inesperado ({0})."] = "Unexpected end of block ({0}).",
        ["No llegó ningún evento del reloj."] = "No event arrived from the clock.",
        ["Respuesta con formato inválido (¿el equipo usa UDP o no es ZKTeco?)."] = "Reply with an invalid format (does the device use UDP, or is it not a ZKTeco?).",
        ["Longitud de paquete inválida: {0}."] = "Invalid packet length: {0}.",
        ["El reloj no respondió a tiempo."] = "The clock did not respond in time.",
        ["El reloj cerró la conexión."] = "The clock closed the connection.",
        ["Tamaño de registro de usuario no soportado: {0}"] = "Unsupported user record size: {0}",
        ["Tamaño de registro de marca no soportado: {0}"] = "Unsupported punch record size: {0}",

        // ZKTeco enrolment
        ["No hay soporte de enrolamiento para la marca '{0}'."] = "There is no enrollment support for the brand '{0}'.",
        ["Este reloj (firmware de 28 bytes) solo acepta códigos numéricos; '{0}' no lo es."] = "This clock (28-byte firmware) only accepts numeric IDs; '{0}' is not numeric.",
        ["escribir usuario"] = "write user",
        ["borrar usuario"] = "delete user",
        ["guardar plantillas"] = "save templates",
        ["iniciar enrolamiento"] = "start enrollment",
        ["preparar datos"] = "prepare data",
        ["enviar datos"] = "send data",
        ["refrescar datos"] = "refresh data",

        // EnrollmentService
        ["El reloj no guardó el usuario {0} con ninguno de los formatos conocidos (72 y 28 bytes)."] = "The clock did not save user {0} with any of the known formats (72 and 28 bytes).",
        ["El protocolo ZKTeco TCP no permite leer plantillas de {0}."] = "The ZKTeco TCP protocol does not allow reading {0} templates.",
        ["No se puede subir una plantilla {0}/{1} a un ZKTeco; hay que enrolar en el reloj."] = "A {0}/{1} template cannot be uploaded to a ZKTeco; enroll on the clock instead.",
        ["Dedo fuera de 0..9."] = "Finger out of range 0..9.",
        ["El usuario {0} no existe en el reloj; créalo antes."] = "User {0} does not exist on the clock; create it first.",
        ["En ZKTeco el rostro se borra desenrolando al usuario y volviéndolo a crear."] = "On ZKTeco the face is deleted by unenrolling the user and creating it again.",
        ["El reloj rechazó borrar el dedo {0} (código {1})."] = "The clock refused to delete finger {0} (code {1}).",
        ["Captura de palma no implementada para ZKTeco."] = "Palm capture is not implemented for ZKTeco.",
        ["Mire a la cámara del reloj."] = "Look at the clock's camera.",
        ["Coloque el dedo en el lector."] = "Place your finger on the reader.",
        ["Enrolamiento cancelado."] = "Enrollment cancelled.",
        ["El reloj rechazó '{0}' (comando {1}, respuesta {2})."] = "The clock rejected '{0}' (command {1}, reply {2}).",
        ["Muestra aceptada. Repita."] = "Sample accepted. Repeat.",
        ["Muestra aceptada. Procesando..."] = "Sample accepted. Processing...",
        ["Enrolamiento completado."] = "Enrollment completed.",
        ["Tiempo agotado esperando la muestra."] = "Timed out waiting for the sample.",
        ["Las muestras no coinciden. Intente de nuevo."] = "The samples do not match. Try again.",
        ["Esa huella ya está registrada para otra persona."] = "That fingerprint is already registered to another person.",

        // EmployeeSyncService
        ["Reloj {0} no existe."] = "Clock {0} does not exist.",
        ["usuario y {0} plantilla(s) enviados"] = "user and {0} template(s) sent",
        ["; {0} no compatibles (enrolar en este reloj)"] = "; {0} not compatible (enroll on this clock)",
        ["usuario borrado del reloj"] = "user deleted from the clock",
        ["empleado eliminado de la base"] = "employee removed from the database",
        ["plantilla(s) borradas"] = "template(s) deleted",
        ["usuario recreado sin esa biometría"] = "user recreated without that biometric",

        // AttendanceService
        ["El empleado {0} no existe en la base."] = "Employee {0} does not exist in the database.",
        ["{0} usuarios leídos, {1} empleados nuevos, {2} plantillas guardadas"] = "{0} users read, {1} new employees, {2} templates saved",
        ["{0}: {1} de {2}"] = "{0}: {1} of {2}",
        ["{0} usuarios"] = "{0} users",
        ["{0} usuarios nuevos, {1} plantillas enviadas, {2} inactivos quitados"] = "{0} new users, {1} templates sent, {2} inactive removed",
        ["No existe el reloj {0}."] = "Clock {0} does not exist.",
        ["{0}: conectando a {1}:{2}..."] = "{0}: connecting to {1}:{2}...",
        ["{0}: leyendo usuarios..."] = "{0}: reading users...",
        ["{0}: descargando marcas..."] = "{0}: downloading punches...",
        ["{0}: guardando {1} marcas nuevas..."] = "{0}: saving {1} new punches...",
        ["{0}: borrando marcas del reloj..."] = "{0}: clearing punches from the clock...",

        // AttendanceImporter
        ["Nuevo"] = "New",
        ["Actualizar"] = "Update",
        ["Error"] = "Error",
        ["Falta el código."] = "The code is missing.",
        ["El código debe tener solo dígitos."] = "The code must contain only digits.",
        ["El código admite hasta 9 dígitos."] = "The code allows up to 9 digits.",
        ["Código repetido (ya está en la fila {0})."] = "Duplicate code (already in row {0}).",
        ["Falta el nombre."] = "The name is missing.",
        ["La tarjeta debe ser numérica."] = "The card must be numeric.",
        ["La contraseña debe ser numérica, de hasta 8 dígitos."] = "The password must be numeric, up to 8 digits.",
        ["Privilegio no válido: \"{0}\" (use {1})."] = "Invalid privilege: \"{0}\" (use {1}).",
        ["Nombre recortado a {0} caracteres."] = "Name trimmed to {0} characters.",
        ["Será administrador del reloj."] = "Will be an administrator of the clock.",
        ["El archivo tiene {0} fila(s) con error; no se guardó nada."] = "The file has {0} row(s) with errors; nothing was saved.",
        ["Solo dígitos, de 1 a 9."] = "Digits only, 1 to 9.",
        ["Obligatorio. Solo dígitos (máx. 9), sin repetir."] = "Required. Digits only (max. 9), no duplicates.",
        ["Obligatorio, hasta {0} caracteres."] = "Required, up to {0} characters.",
        ["Opcional. Solo dígitos, hasta 8."] = "Optional. Digits only, up to 8.",
        ["Usuario (por defecto), Registrador, Supervisor o Administrador."] = "User (default), Enroller, Manager or Administrator.",

        // EmployeeService
        ["Ya existe el empleado {0}."] = "Employee {0} already exists.",
        ["Empleado {0} creado desde la API."] = "Employee {0} created from the API.",
        ["Empleado {0} modificado desde la API."] = "Employee {0} modified from the API.",
        ["Empleado {0} desactivado desde la API."] = "Employee {0} deactivated from the API.",
        ["No existe el empleado {0}."] = "Employee {0} does not exist.",
        ["El nombre admite hasta {0} caracteres (límite del reloj)."] = "The name allows up to {0} characters (clock limit).",
        ["La tarjeta ya es de otro empleado."] = "The card already belongs to another employee.",
        ["No existe el departamento."] = "The department does not exist.",
        ["No existe el cargo."] = "The position does not exist.",

        // MobilePunchService
        ["La fecha final debe ser posterior a la inicial."] = "The end date must be after the start date.",
        ["El rango máximo es de {0} días."] = "The maximum range is {0} days.",
        ["El empleado {0} está desactivado."] = "Employee {0} is deactivated.",
        ["Esa marca ya está registrada."] = "That punch is already registered.",
        ["Marca de {0} registrada desde la API ({1:yyyy-MM-dd HH:mm:ss})."] = "Punch of {0} registered from the API ({1:yyyy-MM-dd HH:mm:ss}).",
        ["La marca no tiene foto."] = "The punch has no photo.",
        ["La hora de la marca no puede ser futura ni de hace más de un año."] = "The punch time cannot be in the future or more than a year ago.",
        ["Envíe latitud y longitud juntas."] = "Send latitude and longitude together.",
        ["Ubicación fuera de rango."] = "Location out of range.",
        ["La nota admite hasta {0} caracteres."] = "The note allows up to {0} characters.",
        ["La foto supera {0} MB."] = "The photo exceeds {0} MB.",
        ["La foto no es base64 válido."] = "The photo is not valid base64.",
        ["La foto debe ser JPEG o PNG."] = "The photo must be JPEG or PNG.",

        // PunchSource descriptions
        ["App móvil / API"] = "Mobile app / API",
        ["Marcas registradas por la API"] = "Punches registered through the API"
    };
}
