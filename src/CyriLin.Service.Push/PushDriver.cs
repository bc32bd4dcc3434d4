using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Data;

namespace CyriLin.Service.Push;

/// <summary>
/// Driver para relojes ZKTeco en modo ADMS/PUSH. Un reloj PUSH no espera que lo
/// llamemos: nos llama él, y el protocolo es HTTP.
/// </summary>
public sealed class PushDriver : IBiometricDriver
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;

    public PushDriver(IDbContextFactory<CyriLinDbContext> dbFactory) => _db = dbFactory;

    public const string DriverKey = "zkteco-push";

    public string Id => DriverKey;
    public string DisplayName => "ZKTeco PUSH (ADMS)";
    public string Vendor => "ZKTeco";
    /// <summary>
    /// 0 because there is no port to dial: the clock calls in.
    /// </summary>
    public int DefaultPort => 0;
    /// <summary>
    /// Fixed for the driver. It does not follow what a given clock reports.
    /// </summary>
    public BiometricCapabilities Capabilities =>
        BiometricCapabilities.Fingerprint | BiometricCapabilities.Face | BiometricCapabilities.Palm |
        BiometricCapabilities.Card | BiometricCapabilities.Photos |
        BiometricCapabilities.ReadUsers | BiometricCapabilities.MastercardsOnDevice;

    /// <summary>
    /// Each call gives a new device sharing the same context factory.
    /// </summary>
    public IBiometricDevice Create() => new PushDevice(_db);
}
