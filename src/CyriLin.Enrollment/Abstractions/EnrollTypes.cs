using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;

namespace CyriLin.Enrollment.Abstractions;

/// <summary>Crea la implementación de enrolamiento para un dispositivo, o null si no es de su marca.</summary>
public interface IEnrollmentAdapter
{
    /// <summary>
    /// Return null, not throw, for a device of another vendor, so the registry can go on to the
    /// next adapter.
    /// </summary>
    IBiometricEnrollment? TryCreate(IBiometricDevice device);
}

/// <summary>
/// Resuelve el adaptador de enrolment correcto para un dispositivo, según su <c>Vendor</c>: el primer
/// adaptador registrado que lo acepta gana; si ninguno lo acepta, se lanza
/// <c>EnrollmentNotSupportedException</c>.
/// </summary>
public sealed class EnrollmentAdapterRegistry(IEnumerable<IEnrollmentAdapter> adapters)
{
    public IBiometricEnrollment For(IBiometricDevice device)
    {
        // Registration order matters: the first adapter that accepts the device wins, even if a
        // later one would too. With no adapters registered, this always throws.
        foreach (var a in adapters)
        {
            var e = a.TryCreate(device);
            if (e is not null) return e;
        }
        throw new EnrollmentNotSupportedException(
            L.F("No hay soporte de enrolamiento para la marca '{0}'.", device.Vendor));
    }
}
