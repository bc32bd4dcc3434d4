// Stand-in for LicenseClient of the licence client package Dravonix.Licencias.Cliente (not served by NuGet).
// There is no licence server here: every request (trial, activation, revalidation, release) is refused with
// the client's own message, whatever is sent, and nothing goes over the network.
namespace Dravonix.Licencias.Cliente;

public sealed class LicenseClient
{
    private readonly Uri? _server;

    public LicenseClient(LicenseOptions options, HttpClient? http = null) => _server = options.BaseAddress;

    /// <summary>Sends one request to the licence server; returns its refusal.</summary>
    public Task<LicenseText> PostAsync(string action, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new LicenseText("LicNoServer", _server?.ToString()));
    }
}
