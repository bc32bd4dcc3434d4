using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Adapters.ZKTeco;

namespace CyriLin.Enrollment;

/// <summary>El registro de adaptadores de enrolamiento con el que arranca el programa.</summary>
public static class EnrollmentDefaults
{
    /// <summary>
    /// ZKTeco TCP first, then the adapters of other parts (the push adapter), in the order given.
    /// </summary>
    public static EnrollmentAdapterRegistry CreateRegistry(IEnumerable<IEnrollmentAdapter> others) =>
        new([new ZkTecoEnrollmentAdapter(), .. others]);
}
