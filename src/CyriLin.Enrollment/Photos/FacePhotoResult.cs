using System.Collections.Generic;

namespace CyriLin.Enrollment.Photos;

/// <summary>
/// Resultado de la normalización de una foto de cara: JPEG, dimensiones,
/// calidad aplicada y avisos.
/// </summary>
public sealed record FacePhotoResult(
    byte[] Jpeg, int Width, int Height, int Quality, IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// This rounds up: 1 byte gives 1, 1024 gives 1, 1025 gives 2, and an empty array gives 0.
    /// </summary>
    public int KiloBytes => (Jpeg.Length + 1023) / 1024;
}
