// Stand-in for LicenseManager of the licence client package Dravonix.Licencias.Cliente (not served by NuGet):
// resolves the stored token offline and passes trial, activation, revalidation and release to the client.
namespace Dravonix.Licencias.Cliente;

public sealed class LicenseManager(LicenseOptions options, LicenseStore store, LicenseClient client, IMachineFingerprint fingerprint, TimeProvider time)
{
    public string? Key => store.Load().Key;

    /// <summary>The last four characters of the stored key.</summary>
    public string? KeySuffix => Key is { Length: >= 4 } k ? k[^4..] : null;

    /// <summary>State of the stored token, without network calls.</summary>
    public LicenseState Resolve()
    {
        var token = store.Load().Token;
        if (token is null) return LicenseState.None;
        var (problem, payload) = LicenseToken.Verify(token, fingerprint.Compute(), time.GetUtcNow(), options);
        var trial = payload?.Trial ?? false;
        return new LicenseState { Status = StatusOf(problem, trial), IsTrial = trial, Payload = payload };
    }

    private static LicenseStatus StatusOf(TokenProblem problem, bool trial) => problem switch
    {
        TokenProblem.None => trial ? LicenseStatus.TrialActive : LicenseStatus.Valid,
        TokenProblem.Missing => LicenseStatus.None,
        TokenProblem.Expired => LicenseStatus.Expired,
        TokenProblem.RevalidationDue => LicenseStatus.TrialWarning,
        TokenProblem.WrongHardware => LicenseStatus.WrongHardware,
        _ => LicenseStatus.Invalid,
    };

    public Task<LicenseState> StartTrialAsync(string email, string? name, string? company, CancellationToken ct = default)
        => SendAsync("trial", ct);

    public Task<LicenseState> ActivateAsync(string key, string email, string? name, string? company, CancellationToken ct = default)
        => SendAsync("activate", ct);

    public Task<LicenseState> RevalidateAsync(CancellationToken ct = default) => SendAsync("revalidate", ct);

    public Task<LicenseState> ReleaseAsync(CancellationToken ct = default) => SendAsync("release", ct);

    /// <summary>True when a token's revalidation date is at most WarnDaysLeft days away (or past).</summary>
    public bool ShouldRevalidate(LicenseState state)
        => state.Payload?.Rev is { } rev && rev - time.GetUtcNow() <= TimeSpan.FromDays(options.WarnDaysLeft);

    /// <summary>The server's answer leaves the stored token as it is: the state is the local one with the
    /// server's message.</summary>
    private async Task<LicenseState> SendAsync(string action, CancellationToken ct)
        => Resolve() with { Text = await client.PostAsync(action, ct) };
}
