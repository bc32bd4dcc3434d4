using System.Globalization;

namespace CyriLin.Service.Push;

/// <summary>
/// Qué sabe el reloj (para no enrolar una huella a un reloj que no la guarda, o en una
/// versión incompatible). Sale de las claves que reporta %GET OPTION FROM (pushopt 14:
/// FingerFunOn, FaceFunOn, FPVersion…). Los relojes viejos no las reportan todas: entonces
/// el campo queda vacío y decimos que NO LO SABEMOS, no que no tiene la función.
/// </summary>
public sealed class PushCapabilities
{
    public const int TypeFinger     = 1;
    public const int TypeFaceNir    = 2;
    public const int TypePalm       = 8;
    public const int TypeFaceVisible = 9;

    private readonly Dictionary<string, string> _options;
    private PushCapabilities(Dictionary<string, string> options) => _options = options;

    /// <summary>
    /// Capability-looking keys only: names ending in FunOn, Fun or Version or starting with
    /// MultiBio. The identity keys listed are excluded because they say nothing about biometrics,
    /// so a clock that sent only those stays unknown.
    /// </summary>
    public bool IsKnown => _options.Keys.Any(k => k is not ("PushVersion" or "FWVersion" or "DeviceName" or "pushver")
                                             && (k.EndsWith("FunOn", StringComparison.OrdinalIgnoreCase)
                                                 || k.EndsWith("Version", StringComparison.OrdinalIgnoreCase)
                                                 || k.StartsWith("MultiBio", StringComparison.OrdinalIgnoreCase)
                                                 || k.EndsWith("Fun", StringComparison.OrdinalIgnoreCase)));

    public static PushCapabilities Parse(string? text) => new(ParseOptions(text));

    /// <summary>Todo el mapa clave/valor del FROM del reloj, para guardarlo.</summary>
    public static Dictionary<string, string> ParseOptions(string? text)
    {
        // Keys ignore case, so later lookups match however the clock spells them.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return d;
        // Commas, tabs and line breaks all separate pairs, so a value can never contain one of
        // them.
        foreach (var line in text.Split(['\n', '\r', '\t', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = line.IndexOf('=');
            // Skips entries with no '=' and entries starting with '=' (empty key).
            if (eq <= 0) continue;
            // A leading '~' is dropped, so "~Key" and "Key" share one entry and the later one
            // wins.
            var k = line[..eq].Trim().TrimStart('~');
            if (k.Length > 0) d[k] = line[(eq + 1)..].Trim();
        }
        return d;
    }

    public static string Merge(string? saved, IReadOnlyDictionary<string, string> incoming)
    {
        var d = ParseOptions(saved);
        // Incoming values override saved ones. Saved keys the clock didn't resend are kept.
        foreach (var (k, v) in incoming) d[k] = v;
        // Acotado a 4000 caracteres.
        var text = string.Join("\n", d.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                                       .Select(kv => $"{kv.Key}={kv.Value}"));
        // Keys are sorted so the stored text is stable. A cut at 4000 can fall inside the last
        // pair, which then reads back shortened, or is dropped if the cut lands before its '='.
        return text.Length <= 4000 ? text : text[..4000];
    }

    /// <summary>
    /// Lee la línea DEVINFO de un reloj legacy: "5.4.1 AC_Ver ..,<sensor>,<p1>,..,<p5>,<p6>".
    /// p5=huella, p6=facial, si la tiene.
    /// </summary>
    public static Dictionary<string, string> FromInfo(string? info)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(info)) return d;
        var p = info.Split(',');
        // The whole first field is kept as the firmware text, e.g. "5.4.1 AC_Ver ...".
        if (p.Length > 0 && p[0].Trim().Length > 0)
            d["FWVersion"] = p[0].Trim();
        // Las versiones vienen como número; un 0 significa que no lo tiene.
        if (p.Length > 5 && int.TryParse(p[5], out var fp) && fp > 0) d["FPVersion"] = fp.ToString(CultureInfo.InvariantCulture);
        if (p.Length > 6 && int.TryParse(p[6], out var fa) && fa > 0) d["FaceVersion"] = fa.ToString(CultureInfo.InvariantCulture);
        return d;
    }

    /// <summary>
    /// An empty value counts as absent.
    /// </summary>
    private string? Get(string key) => _options.TryGetValue(key, out var v) && v.Length > 0 ? v : null;
    /// <summary>
    /// Any non-empty value other than "0" counts as on, e.g. "1" or "2".
    /// </summary>
    private bool On(string key) { var v = Get(key); return v is not null && v != "0"; }

    // Sólo cuenta la parte mayor de la versión ("3.4" -> 3).
    private static int Major(string? v) => v is null ? 0 : int.TryParse(v.Split('.')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    // MultiBioDataSupport/MultiBioVersion traen una posición por tipo, separada por ":":
    // índice = el entero del tipo.
    private string? Multi(string key, int type)
    {
        var parts = Get(key)?.Split(':');
        // With "0:1:0" type 1 gives "1". A type past the end gives null, which falls back to the
        // general keys.
        return parts is not null && type < parts.Length ? parts[type] : null;
    }

    /// <summary>
    /// ¿Guarda este tipo de biométrico? Si el equipo no manda el detalle por tipo, se
    /// infiere de las claves generales (FingerFunOn, FaceFunOn + VisilightFun, PvFunOn).
    /// </summary>
    public bool SupportsBioType(int type)
    {
        // A per-type entry decides alone, even "0". The general keys are then ignored.
        if (Multi("MultiBioDataSupport", type) is { } byType)
            return byType != "0";
        return type switch
        {
            // Hay relojes que mandan FPVersion sin FingerFunOn.
            TypeFinger      => On("FingerFunOn") || Get("FPVersion") is not null,
            TypeFaceNir     => On("FaceFunOn") && !On("VisilightFun"),
            TypeFaceVisible => On("VisilightFun") || On("BioPhotoFun"),
            TypePalm        => On("PvFunOn") || Get("PvVersion") is not null,
            _               => false,
        };
    }

    /// <summary>
    /// Versión del algoritmo de un tipo: la del MultiBioVersion por tipo, o la general
    /// (FPVersion / FaceVersion) en relojes viejos que no reportan el detalle.
    /// </summary>
    public int VersionOf(int type)
    {
        var byType = Major(Multi("MultiBioVersion", type));
        // A per-type version of 0 or missing falls back to the general key. Both face types share
        // FaceVersion.
        if (byType > 0) return byType;
        return type switch
        {
            TypeFinger       => Major(Get("FPVersion")),
            TypeFaceNir or TypeFaceVisible => Major(Get("FaceVersion")),
            TypePalm         => Major(Get("PvVersion")),
            _                => 0,
        };
    }

    public bool Fingerprint => SupportsBioType(TypeFinger);
    public bool FaceNir     => SupportsBioType(TypeFaceNir);
    public bool FaceVisible => SupportsBioType(TypeFaceVisible);
    public bool Palm        => SupportsBioType(TypePalm);

    /// <summary>
    /// Foto de la persona. La clave del pushopt 14 es BioPhotoFun; si no, se mira
    /// MultiBioPhotoSupport, una posición por tipo (foto = 9).
    /// </summary>
    public bool BioPhoto
    {
        get
        {
            if (On("BioPhotoFun")) return true;
            return Multi("MultiBioPhotoSupport", 9) is { } v && v != "0";
        }
    }
    public bool Mifare      => On("IsSupportMFCard") || On("MifareFunOn") || On("MFCardFunOn");

    /// <summary>
    /// Verificación por usuario: falso sólo si el reloj declaró VerifyStyles=0.
    /// </summary>
    public bool VerifyPerUser    => Get("VerifyStyles") != "0";
    /// <summary>
    /// The first non-empty key wins.
    /// </summary>
    public string? ProtocolVersion => Get("PushVersion") ?? Get("PushProtVer") ?? Get("pushver");
    public string? Model           => Get("DeviceName") ?? Get("DeviceType");
    public string? Firmware        => Get("FWVersion") ?? Get("FirmVer");

    /// <summary>Por qué NO acepta una huella/rostro: modelo muy viejo, o versión distinta.</summary>
    public string? Rejects(CyriLin.Enrollment.Abstractions.BiometricType type, int bioType, int major)
    {
        // Unknown capabilities never reject, so enrolment goes ahead.
        if (!IsKnown) return null;
        if (!SupportsBioType(bioType)) return CyriLin.Core.Localization.L.F("este reloj no guarda {0}", KindName(bioType));
        var v = VersionOf(bioType);
        // A 0 on either side means the version is unknown and skips the check. Template v10 on a
        // v12 clock is rejected.
        return major > 0 && v > 0 && v != major
            ? CyriLin.Core.Localization.L.F("{0} v{1}: el reloj usa v{2} (enrolar en este reloj)", KindName(bioType), major, v)
            : null;
    }

    public static string KindName(int bioType) => bioType switch
    {
        TypeFinger      => Core.Localization.L.T("huella"),
        TypeFaceNir     => Core.Localization.L.T("rostro infrarrojo"),
        TypeFaceVisible => Core.Localization.L.T("rostro de luz visible"),
        TypePalm        => Core.Localization.L.T("palma"),
        _               => Core.Localization.L.F("biometría tipo {0}", bioType),
    };

    public string Summary
    {
        get
        {
            // A 0 version shows no suffix.
            string V(int t) => VersionOf(t) is > 0 and var v ? $" v{v}" : "";
            if (!IsKnown) return Core.Localization.L.T("Sin datos (el reloj aún no informó sus funciones)");
            var txt = new List<string>();
            if (FaceVisible) txt.Add(Core.Localization.L.T("Rostro VL") + V(TypeFaceVisible));
            if (FaceNir)     txt.Add(Core.Localization.L.T("Rostro IR") + V(TypeFaceNir));
            if (Palm)        txt.Add(Core.Localization.L.T("Palma") + V(TypePalm));
            if (Fingerprint) txt.Add(Core.Localization.L.T("Huella") + V(TypeFinger));
            // A card entry is always listed. MF only changes its label.
            txt.Add(Mifare ? Core.Localization.L.T("Tarjeta MF") : Core.Localization.L.T("Tarjeta"));
            if (BioPhoto)    txt.Add(Core.Localization.L.T("Foto"));
            return string.Join(" · ", txt);
        }
    }
}
