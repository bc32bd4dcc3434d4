using CyriLin.Core.Localization;

namespace CyriLin.Data.Licensing;

/// <summary>Decisión de escritura según la vigencia de la licencia.</summary>
public static class LicenseGate
{
    public static string BlockedMessage => L.T("Licencia vencida, contacte a su administrador.");

    /// <summary>Punto de decisión. El host inyecta la lógica real;
    /// si no está cableado deja pasar.</summary>
    public static Func<bool> IsAllowed { get; set; } = () => true;

    public static void ThrowIfBlocked()
    {
        // The delegate is evaluated on every call, so assigning a new one takes effect at once.
        // The exception derives from InvalidOperationException, so handlers for that type also
        // catch it.
        if (!IsAllowed()) throw new LicenseBlockedException(BlockedMessage);
    }
}

/// <summary>Error que se lanza cuando la licencia no permite escribir.</summary>
public sealed class LicenseBlockedException(string message) : InvalidOperationException(message);
