using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dravonix.Licencias.Cliente;

namespace CyriLin.Tests.Stubs;

public class LicenceClientTests
{
    private sealed class Secrets : ILicenseSecretStore
    {
        public Dictionary<string, string?> Values = [];
        public string? Read(string name) => Values.GetValueOrDefault(name);
        public void Write(string name, string? value) => Values[name] = value;
    }

    private sealed class Machine : IMachineFingerprint
    {
        public string Compute() => MachineFingerprint.FromParts("BIO", "machine", null);
    }

    private static LicenseOptions Options(ECDsa key) => new()
    {
        SoftwareCode = "BIOMETRICO", BaseAddress = new Uri("https://licencias.example/"), Version = "1.0.0",
        VersionMajor = 1, WarnDaysLeft = 5, PublicKeyPem = key.ExportSubjectPublicKeyInfoPem(),
    };

    [Fact]
    public async Task Server_refuses_trial_and_activation_and_nothing_is_stored()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var options = Options(key);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var secrets = new Secrets();
        var store = new LicenseStore(Path.Combine(folder, "licencia.json"), secrets);
        var manager = new LicenseManager(options, store, new LicenseClient(options, null), new Machine(), TimeProvider.System);

        var trial = await manager.StartTrialAsync("ana@example.com", "Ana", null);
        var activation = await manager.ActivateAsync("BIOMETRICO-AAAAA-BBBBB-CCCCC-DDDDD", "ana@example.com", "Ana", null);

        foreach (var s in new[] { trial, activation })
        {
            Assert.Equal(LicenseStatus.None, s.Status);
            Assert.Equal("LicNoServer", s.Text?.Key);
        }
        Assert.Null(store.Load().Token);
        Assert.Null(manager.Key);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void Verify_checks_signature_hardware_and_expiry()
    {
        using var productKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var options = Options(productKey);
        var hwid = new Machine().Compute();
        var now = DateTimeOffset.UtcNow;
        var payload = new LicensePayload("BIOMETRICO", 1, hwid, "Ana", false, now, now.AddDays(30), null, 1, 1);

        Assert.Equal(TokenProblem.None, LicenseToken.Verify(Sign(payload, productKey), hwid, now, options).Problem);
        Assert.Equal((TokenProblem.BadSignature, null), LicenseToken.Verify(Sign(payload, otherKey), hwid, now, options));
        Assert.Equal(TokenProblem.WrongHardware, LicenseToken.Verify(Sign(payload, productKey), "other", now, options).Problem);
        Assert.Equal(TokenProblem.Expired, LicenseToken.Verify(Sign(payload, productKey), hwid, now.AddDays(31), options).Problem);
    }

    private static string Sign(LicensePayload payload, ECDsa key)
    {
        var body = B64(JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return body + "." + B64(key.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256));
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
