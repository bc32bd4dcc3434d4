namespace CyriLin.Core.Abstractions;

/// <summary>
/// Método de verificación con que se registró un marcaje.
/// </summary>
public enum VerifyMode
{
    /// <summary>Sin método de verificación del dispositivo (app / web).</summary>
    Unknown = -1,
    /// <summary>
    /// Password, Fingerprint, Card, Face and Palm equal the single-factor table codes 0, 1, 2, 15
    /// and 25.
    /// </summary>
    Password = 0,
    Fingerprint = 1,
    Card = 2,
    Face = 15,
    Palm = 25,
    Other = 99,
}
