namespace CyriLin.Core.Entities;

/// <summary>
/// Conjunto de tipos de inconsistencia (<see cref="InconsistencyType"/>) como
/// máscara de bits.
/// </summary>
[Flags]
public enum InconsistencyKinds
{
    /// <summary>
    /// The bit order differs from InconsistencyType: Absence is bit 4 here but value 5 there.
    /// Convert by name, not with 1 &lt;&lt; value.
    /// </summary>
    None = 0,
    Late = 1 << 0,
    EarlyLeave = 1 << 1,
    Incomplete = 1 << 2,
    Pause = 1 << 3,
    Absence = 1 << 4,
    Overtime = 1 << 5,
    PauseOutsideShift = 1 << 6,
    All = Late | EarlyLeave | Incomplete | Pause | Absence | Overtime | PauseOutsideShift,
}

public static class InconsistencyKindsExtensions
{
    /// <summary>Whether the set holds the type; the bit is found by name (see <see cref="InconsistencyKinds"/>).</summary>
    public static bool Has(this InconsistencyKinds kinds, InconsistencyType type) =>
        kinds.HasFlag(Enum.Parse<InconsistencyKinds>(type.ToString()));
}
