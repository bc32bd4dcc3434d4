using CyriLin.Core.Abstractions;
using CyriLin.Enrollment.Abstractions;

namespace CyriLin.Service.Push;

/// <summary>
/// Adaptador de enrolamiento para los relojes Push: crea el enrolamiento
/// para un <see cref="PushDevice"/> y devuelve null para cualquier otro
/// dispositivo.
/// </summary>
public sealed class PushEnrollmentAdapter : IEnrollmentAdapter
{
    /// <summary>
    /// Any other driver gets null, so another adapter can handle it.
    /// </summary>
    public IBiometricEnrollment? TryCreate(IBiometricDevice device)
        => device is PushDevice p ? new PushEnrollment(p) : null;
}
