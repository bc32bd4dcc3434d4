using CyriLin.Enrollment.Abstractions;

namespace CyriLin.Service.Push;

/// <summary>
/// Nombres de <c>format=</c> de las plantillas y fotos que llegan por Push.
/// </summary>
public static class PushFormats
{
    public const string Finger = "zkteco/finger";

    public const string BioPhoto = "zkteco/biophoto";

    public const string UserPic = "zkteco/userpic";

    /// <summary>Formato de una plantilla BIODATA según su tipo y versión mayor.</summary>
    public static string BioData(int type, int major) => $"zkteco/biodata-{type}-v{major}";

    /// <summary>
    /// Lee tipo y versión mayor de un formato <c>zkteco/biodata-&lt;tipo&gt;-v&lt;versión&gt;</c>;
    /// false si no lo es o si el tipo no es positivo.
    /// </summary>
    public static bool TryParseBioData(string? format, out int type, out int major)
    {
        type = major = 0;
        // The prefix check is ordinal and case-sensitive, so it must match exactly what BioData
        // writes.
        if (format is null || !format.StartsWith("zkteco/biodata-", StringComparison.Ordinal)) return false;
        var rest = format["zkteco/biodata-".Length..];
        // formato: "12-v10"
        var parts = rest.Split("-v");
        type = parts.Length > 0 && int.TryParse(parts[0], out var t) ? t : 0;
        major = parts.Length > 1 && int.TryParse(parts[1], out var ma) ? ma : 0;
        return type > 0;
    }

    /// <summary>Tipo Push → tipo nuestro: <c>1</c> huella, <c>2</c>/<c>9</c> rostro, <c>8</c> palma; el resto, plantilla.</summary>
    public static BiometricType TypeOf(int bioType) => bioType switch
    {
        PushCapabilities.TypeFinger => BiometricType.Fingerprint,
        PushCapabilities.TypeFaceNir or PushCapabilities.TypeFaceVisible => BiometricType.Face,
        PushCapabilities.TypePalm => BiometricType.Palm,
        _ => BiometricType.Template
    };
}
