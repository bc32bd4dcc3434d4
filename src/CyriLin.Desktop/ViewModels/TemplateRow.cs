using CyriLin.Core.Localization;
using CyriLin.Enrollment.Abstractions;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Plantilla guardada de una persona (huella, rostro o palma).</summary>
public sealed record TemplateRow(BiometricType Kind, int Index, string Source, DateTime UpdatedLocal, int Bytes, string Format)
{
    /// <summary>Idioma en el que están los textos: cambiar de idioma reconstruye las filas.</summary>
    public string Lang { get; init; } = L.Language;

    // Indicadores por tipo para que la UI se enlace a ellos.
    public bool IsFace => Kind == BiometricType.Face;
    public bool IsPalm => Kind == BiometricType.Palm;
    public bool IsFinger => Kind == BiometricType.Fingerprint;

    /// <summary>
    /// Any kind besides face or palm is labelled a fingerprint.
    /// </summary>
    public string Type => Kind switch
    {
        BiometricType.Face => L.T("Rostro"),
        BiometricType.Palm => L.T("Palma"),
        _ => L.T("Huella")
    };

    /// <summary>
    /// Index names a finger only for fingerprints; other rows show "-".
    /// </summary>
    public string Finger => IsFinger ? FingerNames.Label(Index) : "-";

    /// <summary>
    /// Fixed pattern, unaffected by the chosen language.
    /// </summary>
    public string Updated => UpdatedLocal.ToString("yyyy-MM-dd HH:mm");
}
