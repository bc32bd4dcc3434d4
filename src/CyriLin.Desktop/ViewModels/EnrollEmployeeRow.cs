using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Fila del listado de inscripciones (inmutable; el Lang permite que la UI recalcule los textos del idioma).</summary>
public sealed record EnrollEmployeeRow(
    string UserId, string Name, string? Card, bool IsActive, int Fingers, bool HasFace,
    UserPrivilege Privilege, string? Password, string DeviceNames, int Palms = 0, int? VerifyMode = null)
{
    /// <summary>Idioma en el que están los textos: cambiar de idioma reconstruye la colección.</summary>
    public string Lang { get; init; } = L.Language;

    /// <summary>Resumen legible de lo capturado ("2 huellas + rostro").</summary>
    public string Biometrics => string.Join(" + ", new[]
    {
        L.F("{0} huella(s)", Fingers),
        HasFace ? L.T("rostro") : null,
        Palms > 0 ? L.T("palma") : null
    }.OfType<string>());

    /// <summary>Activo/Inactivo en el idioma vigente.</summary>
    public string State => IsActive ? L.T("Activo") : L.T("Inactivo");
}
