using CyriLin.Core.Localization;

namespace CyriLin.Api.Endpoints;

/// <summary>La foto que envía el teléfono con la marca (base64).</summary>
public static class Photos
{
    /// <summary>Blank or missing becomes null; otherwise the text without surrounding spaces.</summary>
    public static string? TrimOrNull(string? photo) => string.IsNullOrWhiteSpace(photo) ? null : photo.Trim();
}

/// <summary>Comprueba la foto de una marca: base64, tamaño y formato (JPEG o PNG).</summary>
public static class PhotoValidator
{
    public const int MaxMegabytes = 2;

    /// <summary>The refusal (422) for a photo that is not base64, too large, or neither JPEG nor PNG; null if it passes.</summary>
    public static IResult? Validate(string photo)
    {
        var bytes = new byte[photo.Length * 3 / 4 + 3];
        if (!Convert.TryFromBase64String(photo, bytes, out var length))
            return EmployeeEndpoints.Unprocessable(L.T("La foto no es base64 válido."));
        if (length > MaxMegabytes * 1024 * 1024)
            return EmployeeEndpoints.Unprocessable(L.F("La foto supera {0} MB.", MaxMegabytes));
        var jpeg = length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        var png = length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        return jpeg || png ? null : EmployeeEndpoints.Unprocessable(L.T("La foto debe ser JPEG o PNG."));
    }
}
