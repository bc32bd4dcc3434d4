using CyriLin.Core.Localization;

namespace CyriLin.Core.Abstractions;

/// <summary>
/// Códigos de verificación estándar del protocolo ZKTeco: qué método(s) usó el
/// empleado al marcar. Cada letra identifica un factor (H huella, C contraseña,
/// T tarjeta, R rostro, V vena del dedo, P palma; cualquier otra, como la U, se
/// nombra «Código»). Los factores se unen con «+», salvo en las entradas marcadas
/// como alternativas, que se unen con «o». Se centralizan aquí para que la
/// traducción a nombre legible viva junto a <see cref="VerifyMode"/> y no
/// repartida por varias vistas.
/// </summary>
public static class VerifyCodes
{
    /// <summary>
    /// Each code maps to its factor letters and whether they are alternatives. Codes 0 and 3 share
    /// "C", and 2 and 4 share "T". Every entry must keep a letter other than U, because ModeOf
    /// reads index 0 after trimming leading U's and would throw on an empty string. For example, 13
    /// "UHC" is named "Código + Huella + Contraseña" with mode Fingerprint, and 5 "HC" (optional)
    /// is named "Huella o Contraseña". In 14 "HTU" the U is last, so it is not trimmed but still
    /// appears in the name. Codes missing here become Other or "Otro (código n)".
    /// </summary>
    private static readonly Dictionary<int, (string Parts, bool Optional)> Table = new()
    {
        [0] = ("C", false), [1] = ("H", false), [2] = ("T", false),
        [3] = ("C", false), [4] = ("T", false),
        [5] = ("HC", true), [6] = ("HT", true), [7] = ("CT", true),
        [8] = ("UH", false), [9] = ("HC", false), [10] = ("HT", false),
        [11] = ("CT", false), [12] = ("HCT", false), [13] = ("UHC", false), [14] = ("HTU", false),
        [15] = ("R", false), [16] = ("RH", false), [17] = ("RC", false), [18] = ("RT", false),
        [19] = ("RHT", false), [20] = ("RHC", false),
        [21] = ("V", false), [22] = ("VC", false), [23] = ("VT", false), [24] = ("VCT", false),
        [25] = ("P", false), [26] = ("PT", false), [27] = ("PH", false), [28] = ("PHT", false),
        [29] = ("PC", false),
    };

    /// <summary>Códigos de verificación que el driver sabe traducir, en orden.</summary>
    public static IReadOnlyList<int> Known => [.. Table.Keys.Order()];

    /// <summary>
    /// Método de verificación en su tipo genérico: el del primer factor de la
    /// combinación, sin contar una «U» inicial.
    /// </summary>
    public static VerifyMode ModeOf(int code) =>
        Table.TryGetValue(code, out var m)
            ? m.Parts.TrimStart('U')[0] switch
            {
                'H' => VerifyMode.Fingerprint,
                'C' => VerifyMode.Password,
                'T' => VerifyMode.Card,
                'R' => VerifyMode.Face,
                'P' => VerifyMode.Palm,
                _ => VerifyMode.Other,
            }
            : VerifyMode.Other;

    /// <summary>
    /// Any letter without its own case, U included, is named "Código". V has no VerifyMode member,
    /// so ModeOf returns Other for codes 21–24.
    /// </summary>
    private static string PartName(char c) => c switch
    {
        'H' => L.T("Huella"),
        'C' => L.T("Contraseña"),
        'T' => L.T("Tarjeta"),
        'R' => L.T("Rostro"),
        'V' => L.T("Vena del dedo"),
        'P' => L.T("Palma"),
        _ => L.T("Código"),
    };

    /// <summary>Nombre legible del código, bien sea huella, o contraseña, ó combinaciones.</summary>
    public static string Name(int code) =>
        Table.TryGetValue(code, out var m)
            ? string.Join(m.Optional ? L.T(" o ") : " + ", m.Parts.Select(PartName))
            : L.F("Otro (código {0})", code);

    /// <summary>Nombre legible de un método de verificación.</summary>
    public static string Name(VerifyMode mode) => mode switch
    {
        VerifyMode.Fingerprint => L.T("Huella"),
        VerifyMode.Face => L.T("Rostro"),
        VerifyMode.Card => L.T("Tarjeta"),
        VerifyMode.Password => L.T("Contraseña"),
        VerifyMode.Palm => L.T("Palma"),
        VerifyMode.Unknown => L.T("App / web"),
        _ => L.T("Otro"),
    };

    /// <summary>
    /// Nombre legible del método con sus detalles: si hay código de verificación,
    /// el nombre de su combinación; sin código, o para marcajes de app / web
    /// (<see cref="VerifyMode.Unknown"/>), el nombre del método.
    /// </summary>
    public static string Describe(VerifyMode mode, int? code) =>
        code is { } c && mode != VerifyMode.Unknown ? Name(c) : Name(mode);
}
