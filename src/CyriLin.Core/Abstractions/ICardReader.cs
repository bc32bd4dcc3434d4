namespace CyriLin.Core.Abstractions;

/// <summary>
/// Lector de tarjetas: devuelve el número de la tarjeta que se acerca.
/// </summary>
public interface ICardReader
{
    /// <summary>
    /// Espera hasta <paramref name="timeout"/> a que acerquen la tarjeta y
    /// devuelve su número (<c>null</c> si se agotó el tiempo).
    /// </summary>
    Task<string?> ReadCardAsync(TimeSpan timeout, CancellationToken ct = default);
}
