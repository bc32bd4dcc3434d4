/*
 * Offers ZKTeco enrollment only for devices that also implement IZkCommandChannel; for any other
 * device TryCreate returns null.
 */
using CyriLin.Core.Abstractions;
using CyriLin.Drivers.ZKTeco;
using CyriLin.Enrollment.Abstractions;

namespace CyriLin.Enrollment.Adapters.ZKTeco;

public sealed class ZkTecoEnrollmentAdapter : IEnrollmentAdapter
{
    public IBiometricEnrollment? TryCreate(IBiometricDevice device) =>
        device is IZkCommandChannel ch ? new ZkTecoEnrollment(device, ch) : null;
}
