using CyriLin.Core.Localization;

namespace CyriLin.Core.Abstractions;

/// <summary>
/// Drivers available to the program, looked up by their <see cref="IBiometricDriver.Id"/>.
/// </summary>
public sealed class DriverRegistry
{
    private readonly Dictionary<string, IBiometricDriver> _byId;

    public DriverRegistry(IEnumerable<IBiometricDriver> drivers)
    {
        All = drivers.ToList();
        _byId = All.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>In registration order: the first one is the default for a new device.</summary>
    public IReadOnlyList<IBiometricDriver> All { get; }

    public IBiometricDriver Get(string id) =>
        _byId.TryGetValue(id ?? "", out var d)
            ? d
            : throw new KeyNotFoundException(L.F("No hay un driver registrado con id '{0}'.", id));
}
