using System.Text;
using CyriLin.Core.Abstractions;

namespace CyriLin.Service.Push;

/// <summary>
/// Protocolo <b>Push</b> de los ZKTeco modernos: el reloj habla con el servidor por HTTP.
/// Aquí se arman el handshake y las órdenes en texto (<c>C:&lt;id&gt;:&lt;orden&gt;</c>) y se interpretan
/// las subidas del equipo (<i>ATTLOG</i>, <i>USERINFO</i>, plantillas, fotos) y los resultados de las órdenes.
/// </summary>
public static class PushProtocol
{
    public const string Check = "CHECK";

    public const string Info = "INFO";

    /// <summary>
    /// Respuesta al pedido de opciones del reloj: los <i>Stamp</i> recibidos (<c>0</c> si faltan), retardos,
    /// zona horaria, versión del protocolo y <c>PushOptions=…</c> con los atributos que se le piden
    /// (<see cref="RequestedOptions"/>).
    /// </summary>
    public static string HandshakeResponse(string sn, string? attLogStamp, string? operLogStamp,
        int timeZoneHours, int delaySeconds = 10) =>
        string.Join("\r\n",
            $"GET OPTION FROM: {sn}",
            $"ATTLOGStamp={(string.IsNullOrWhiteSpace(attLogStamp) ? "0" : attLogStamp)}",
            $"OPERLOGStamp={(string.IsNullOrWhiteSpace(operLogStamp) ? "0" : operLogStamp)}",
            "ATTPHOTOStamp=None",
            "ErrorDelay=30",
            $"Delay={delaySeconds}",
            "TransTimes=00:00;14:05",
            "TransInterval=1",
            "TransFlag=TransData AttLog OpLog EnrollUser ChgUser EnrollFP ChgFP FACE UserPic BioPhoto BioData",
            $"TimeZone={timeZoneHours}",
            "Realtime=1",
            "Encrypt=None",
            "ServerVer=2.4.1",
            "PushProtVer=2.4.1",
            "PushOptionsFlag=1",
            $"PushOptions={string.Join(',', RequestedOptions)}",
            "");

    /// <summary>Atributos del equipo que se le piden en el handshake (<c>PushOptions</c>).</summary>
    public static readonly string[] RequestedOptions =
        { "FingerFunOn", "FPVersion", "FaceFunOn", "FaceVersion", "PvFunOn", "PvVersion", "BioPhotoFun",
          "BioDataFun", "VisilightFun", "MultiBioDataSupport", "MultiBioPhotoSupport", "MultiBioVersion",
          "IsSupportMFCard", "MifareFunOn", "VerifyStyles", "DeviceName", "FWVersion", "PushVersion" };

    /// <summary>Campos <c>CLAVE=VALOR</c> de una línea (tab o espacio); sin tabs, se separa por espacios
    /// delante de cada palabra con forma de clave ("PIN=4 Name=… Pri=2…").</summary>
    public static Dictionary<string, string> Fields(string text)
    {
        // Keys compare ignoring case, so "PIN" and "Pin", or "TMP" and "Tmp", read the same entry.
        var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> parts = text.Contains('\t') ? text.Split('\t') : SplitBySpaceKeys(text);
        foreach (var p in parts)
        {
            var eq = p.IndexOf('=');
            // Only the first '=' splits key from value, so base64 values keep their trailing '='
            // padding. A part with no key before '=' is dropped, and a repeated key keeps its last
            // value.
            if (eq > 0) f[p[..eq].Trim()] = p[(eq + 1)..].Trim();
        }
        return f;
    }

    static List<string> SplitBySpaceKeys(string text)
    {
        var result = new List<string>();
        var sb = new System.Text.StringBuilder();
        foreach (var word in text.Split(' '))
        {
            var eq = word.IndexOf('=');
            // A word opens a new field only when the text before its '=' is all letters or digits.
            // Any other word joins the previous field, so "Name=Juan Perez Pri=2" yields
            // "Name=Juan Perez" and "Pri=2".
            if (eq > 0 && word[..eq].All(char.IsLetterOrDigit))
            {
                if (sb.Length > 0) result.Add(sb.ToString());
                sb.Clear();
            }
            // Empty words from consecutive spaces still add a space, so runs of spaces inside a
            // value are kept; Fields trims only the ends.
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(word);
        }
        if (sb.Length > 0) result.Add(sb.ToString());
        return result;
    }

    /// <summary>
    /// CRLF and a lone LF both end a line, and whitespace-only lines are dropped before any parser
    /// sees them.
    /// </summary>
    static IEnumerable<string> Lines(string body) =>
        body.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0);

    /// <summary>
    /// ATTLOG: una línea por fichaje, <c>PIN&lt;tab&gt;yyyy-MM-dd HH:mm:ss&lt;tab&gt;estado&lt;tab&gt;verificación&lt;tab&gt;workcode</c>.
    /// Las líneas sin PIN o sin fecha válida se saltan; la verificación se traduce con <see cref="VerifyCodes"/>.
    /// </summary>
    public static List<AttendancePunch> ParseAttLog(string body)
    {
        var punches = new List<AttendancePunch>();
        foreach (var line in Lines(body))
        {
            var cols = line.Split('\t');
            // A line needs at least a non-blank PIN and a time column. State, verify and workcode
            // fall back to 0 when missing or not numeric.
            if (cols.Length < 2 || cols[0].Trim().Length == 0) continue;
            // Seconds are optional. The invariant culture keeps the server locale from changing
            // how dates are read.
            if (!DateTime.TryParseExact(cols[1].Trim(), new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime when))
                continue;

            int verifyCode = cols.Length > 3 && int.TryParse(cols[3], out int vm) ? vm : 0;
            int stateCode = cols.Length > 2 && int.TryParse(cols[2], out int ev) ? ev : 0;
            int workcode = cols.Length > 4 && int.TryParse(cols[4], out int wc) ? wc : 0;
            punches.Add(new AttendancePunch(
                cols[0].Trim(), when, MapVerify(verifyCode), MapState(stateCode), workcode,
                RawVerifyCode: verifyCode, RawState: stateCode));
        }
        return punches;
    }

    /// <summary>Método de verificación según la tabla de <see cref="VerifyCodes"/>.</summary>
    public static VerifyMode MapVerify(int code) => VerifyCodes.ModeOf(code);

    /// <summary>Estado del fichaje: los códigos 0 a 5 pasan tal cual; fuera de rango, desconocido.</summary>
    public static PunchState MapState(int code) =>
        code is < 0 or > 5 ? PunchState.Unknown : (PunchState)code;

    /// <summary>
    /// USERINFO / FACE / FP / BIODATA: <c>PIN=&lt;tab&gt;Name=…&lt;tab&gt;Pri=…&lt;tab&gt;Passwd=…&lt;tab&gt;Card=…&lt;tab&gt;Grp=…</c>
    /// y su plantilla en una línea aparte (<c>FID=&lt;tab&gt;Size=&lt;tab&gt;Valid=&lt;tab&gt;TMP=</c>).
    /// Tolera la forma <c>USER PIN=…</c> (prefijo en vez del nombre de tabla).
    /// </summary>
    public static (List<PushUser> Users, List<PushTemplate> Templates) ParseUsersAndTemplates(string body,
        string? table = null)
    {
        var users = new List<PushUser>();
        var templates = new List<PushTemplate>();
        // sin prefijo conocido, la línea se clasifica por el table= de la subida
        foreach (var raw in Lines(body))
        {
            var line = raw.Trim();
            var sp = line.IndexOf(' ');
            string verb = sp > 0 ? line[..sp] : line;
            // A known prefix on the line wins over the upload's table name. OPLOG is recognised
            // only so it can be skipped.
            string kind = verb is "USER" or "FACE" or "FP" or "BIODATA" or "USERPIC" or "BIOPHOTO" or "OPLOG"
                ? verb : (table?.ToUpperInvariant()) switch { "USERINFO" or "USER" => "USER",
                    "FINGERTMP" => "FP", "BIODATA" => "BIODATA", "BIOPHOTO" => "BIOPHOTO",
                    "USERPIC" => "USERPIC", _ => "" };
            // The prefix is cut only when the kind came from it. When the kind came from the
            // table, the whole line holds the fields.
            string body2 = kind == verb && sp > 0 ? line[(sp + 1)..] : line;
            if (kind is "" or "OPLOG") continue; // OPLOG: contabilidad de actividad del equipo (ignorada)
            var f = Fields(body2);
            int Df(string k, int def = 0) => f.TryGetValue(k, out var s) && int.TryParse(s, out var n) ? n : def;
            var pin = f.GetValueOrDefault("PIN") ?? f.GetValueOrDefault("Pin") ?? "";
            // Records without a PIN are skipped, so no user or template is built with an empty
            // PIN.
            if (pin.Length == 0) continue;
            switch (kind)
            {
                case "USER":
                    // Verify is kept only as a non-negative integer; absent, non-numeric or
                    // negative leaves it null. Blank password and group become null through Empty.
                    users.Add(new PushUser(pin, f.GetValueOrDefault("Name") ?? "",
                        Df("Pri", 0), Empty(f.GetValueOrDefault("Passwd")), CardText(f.GetValueOrDefault("Card") ?? f.GetValueOrDefault("CardNo")),
                        Empty(f.GetValueOrDefault("Grp")), f.TryGetValue("Verify", out var v) && int.TryParse(v, out var ver) && ver >= 0 ? ver : null));
                    break;
                case "FP":
                    templates.Add(new PushTemplate(pin, "FP", Df("FID"), PushCapabilities.TypeFinger,
                        Df("Valid", 1) != 0, false, f.GetValueOrDefault("TMP") ?? "", 0, 0));
                    break;
                case "FACE":
                    templates.Add(new PushTemplate(pin, "FACE", Df("FID"), PushCapabilities.TypeFaceNir,
                        Df("Valid", 1) != 0, false, f.GetValueOrDefault("TMP") ?? "", 0, 0));
                    break;
                case "BIODATA":
                    // The slot comes from No, or from Index when No is absent. Valid defaults to
                    // true when missing, as for FP and FACE.
                    templates.Add(new PushTemplate(pin, "BIODATA", Df("No", Df("Index")), Df("Type"),
                        Df("Valid", 1) != 0, Df("Duress") != 0, f.GetValueOrDefault("Tmp") ?? "",
                        Df("MajorVer"), Df("MinorVer")));
                    break;
                case "BIOPHOTO":
                    // A BIOPHOTO without Type is taken as type 9, the same value UpdateBioPhoto
                    // sends.
                    templates.Add(new PushTemplate(pin, "BIOPHOTO", 0, Df("Type", 9),
                        true, false, f.GetValueOrDefault("Content") ?? "", 0, 0)); break;
                case "USERPIC":
                    templates.Add(new PushTemplate(pin, "USERPIC", 0, 0,
                        true, false, f.GetValueOrDefault("Content") ?? "", 0, 0)); break;
            }
        }
        return (users, templates);
    }

    /// <summary>
    /// Blank or null values become null; anything else is trimmed.
    /// </summary>
    static string? Empty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// La tarjeta puede llegar entre corchetes (<c>[000…]</c>): se quitan y se deja el número tal cual,
    /// hasta 32 caracteres. Vacía o solo ceros = ausente.
    /// </summary>
    public static string? CardText(string? raw)
    {
        // Whitespace is trimmed, then any leading or trailing brackets, then whitespace again.
        // "[00012345]" keeps its leading zeros as "00012345", while "[0000]" becomes null.
        var c = (raw ?? "").Trim().Trim('[', ']').Trim();
        return c.Length == 0 || c.All(ch => ch == '0') ? null : (c.Length <= 32 ? c : c[..32]);
    }

    /// <summary>Opciones que reporta el equipo.</summary>
    public static Dictionary<string, string> ParseOptions(string body) => PushCapabilities.ParseOptions(body);

    /// <summary>
    /// Resultados de las órdenes que el equipo ejecutó: líneas
    /// <c>ID=3&amp;Return=0&amp;CMD=DATA</c>. <c>Return</c> 0 = éxito; sin <c>Return</c> cuenta como 0.
    /// </summary>
    public static List<PushCommandResult> ParseCommandResults(string body)
    {
        var result = new List<PushCommandResult>();
        foreach (var line in Lines(body))
        {
            // If a key repeats on one line, in any case, ToDictionary throws and the whole call
            // fails. Pieces without '=' are ignored.
            var kv = line.Split('&').Select(p => p.Split('=', 2))
                .Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim(),
                    StringComparer.OrdinalIgnoreCase);
            // Lines without a numeric ID are dropped. A missing or non-numeric Return is reported
            // as 0, the success code.
            if (kv.TryGetValue("ID", out var id) && long.TryParse(id, out long cid))
                result.Add(new PushCommandResult(cid,
                    kv.TryGetValue("Return", out var r) && int.TryParse(r, out int rc) ? rc : 0,
                    kv.GetValueOrDefault("CMD")));
        }
        return result;
    }

    /// <summary>Una orden a la cola del equipo: respuesta GET = <c>C:&lt;id&gt;:&lt;orden&gt;</c>.</summary>
    public static string CommandLine(long id, string command) => $"C:{id}:{command}";

    /// <summary>Alta o cambio de usuario; <c>Verify</c> solo se manda si se indica.</summary>
    public static string UpdateUser(string pin, string name, int privilege, string password, string card,
        string group = "1", int? verify = null) =>
        $"DATA UPDATE USERINFO PIN={V(pin)}\tName={V(name)}\tPri={privilege}\tPasswd={V(password)}" +
        $"\tCard={V(card)}\tGrp={V(group ?? "1")}" + (verify is { } x ? $"\tVerify={x}" : "");

    public static string DeleteUser(string pin) => "DATA DELETE USERINFO PIN=" + V(pin);

    /// <summary>Plantilla de huella con su FID.</summary>
    public static string UpdateFinger(string pin, int fid, string base64) =>
        $"DATA UPDATE FINGERTMP PIN={V(pin)}\tFID={fid}\tSize={base64.Length}\tValid=1\tTMP={base64}";

    /// <summary>Plantilla biométrica <c>BIODATA</c>: <c>Pin</c>, <c>No</c>/<c>Index</c>, <c>Type</c>,
    /// versión y <c>Tmp</c> en base64.</summary>
    public static string UpdateBioData(string pin, int type, int index, string base64, int major = 0, int minor = 0) =>
        $"DATA UPDATE BIODATA Pin={V(pin)}\tNo={index}\tIndex={index}\tValid=1\tDuress=0\tType={type}" +
        $"\tMajorVer={major}\tMinorVer={minor}\tFormat=0\tTmp={base64}";

    /// <summary>Foto de rostro (JPEG base64) como <c>BIOPHOTO Type=9</c>.</summary>
    public static string UpdateBioPhoto(string pin, string base64Jpg) =>
        $"DATA UPDATE BIOPHOTO PIN={V(pin)}\tType=9\tSize={base64Jpg.Length}\tContent={base64Jpg}\tFormat=0\tUrl=\tPostBackTmpFlag=0";

    /// <summary>
    /// Pide al reloj capturar la huella del usuario en el dedo indicado, hasta 3 intentos,
    /// sobrescribiendo la existente (<c>OVERWRITE=1</c>).
    /// </summary>
    public static string EnrollFinger(string pin, int fid) =>
        $"ENROLL_FP PIN={V(pin)}\tFID={fid}\tRETRY=3\tOVERWRITE=1";

    /// <summary>Pide al reloj capturar una plantilla biométrica del tipo indicado, hasta 3 intentos,
    /// sobrescribiendo la existente.</summary>
    public static string EnrollBio(string pin, int type, int no) =>
        $"ENROLL_BIO TYPE={type}\tPIN={V(pin)}\tNO={no}\tRETRY=3\tOVERWRITE=1";

    /// <summary>Borrado de plantillas BIODATA de un tipo; con <c>No</c>, solo esa.</summary>
    public static string DeleteBioData(string pin, int type, int? no = null) =>
        $"DATA DELETE BIODATA Pin={V(pin)}\tType={type}" + (no is { } x ? $"\tNo={x}" : "");

    /// <summary>Borra la foto de rostro del usuario en el equipo.</summary>
    public static string DeleteBioPhoto(string pin) => "DATA DELETE BIOPHOTO PIN=" + V(pin);

    /// <summary>Foto de usuario (<c>USERPIC</c>, JPEG base64).</summary>
    public static string UpdateUserPic(string pin, string base64Jpg) =>
        $"DATA UPDATE USERPIC PIN={V(pin)}\tSize={base64Jpg.Length}\tContent={base64Jpg}";

    /// <summary>Fija la hora del equipo en su formato codificado (<see cref="ToZkTime"/>).</summary>
    public static string SetTime(DateTime local) => $"SET OPTION DateTime={ToZkTime(local)}";

    /// <summary>
    /// Every month counts as 31 days and the year is taken modulo 100. So 2024-03-05 10:20:30 gives
    /// ((((24*12*31 + 2*31 + 4)*24 + 10)*60 + 20)*60 + 30 = 777118830. Values only grow within one
    /// century and skip the days a month lacks.
    /// </summary>
    public static long ToZkTime(DateTime t) =>
        ((((t.Year % 100) * 12L * 31 + (t.Month - 1) * 31L + t.Day - 1) * 24 + t.Hour) * 60 + t.Minute) * 60 + t.Second;

    /// <summary>Valor de campo sin tabs ni saltos de línea; nulo = vacío.</summary>
    static string V(string? s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
}
