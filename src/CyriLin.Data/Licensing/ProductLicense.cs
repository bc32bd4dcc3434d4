using CyriLin.Core.Localization;
using Dravonix.Licencias.Cliente;
using System.Net.Http;

namespace CyriLin.Data.Licensing;

/// <summary>Un solo punto con el estado VIGENTE del equipo para Biometrico.
/// Resolve() trabaja solo con el estado local; la activación, la prueba, la
/// revalidación y la baja consultan al servidor.</summary>
public sealed class ProductLicense
{
    private readonly LicenseOptions _options;
    private readonly LicenseManager _manager;
    private readonly LicenseStore _store;
    private readonly IMachineFingerprint _fingerprint;
    private readonly ProtectedClockMark _mark;
    private readonly TrialMarker _trial;
    private readonly TimeProvider _time;

    /// <summary>Último estado resuelto.</summary>
    public LicenseState Current { get; private set; } = LicenseState.None;

    public ProductLicense(LicenseOptions options, string? folder = null, IMachineFingerprint? fingerprint = null,
        HttpClient? http = null, TimeProvider? time = null, string? trialMarkerFile = null)
    {
        _options = options;
        // La variable de entorno permite que el servicio y la UI lean el MISMO token.
        folder ??= Environment.GetEnvironmentVariable("DRAVONIX_BIO_LICENCIA_CARPETA") is { Length: > 0 } d ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), BiometricoLicense.ProductFolder);
        _fingerprint = fingerprint ?? new WindowsMachineFingerprint();
        _time = time ?? TimeProvider.System;
        // The token, its secrets and the clock mark share this folder. Only the trial marker lives
        // elsewhere, so it survives when this folder is deleted.
        _store = new LicenseStore(Path.Combine(folder, "licencia.json"), new DpapiLicenseSecretStore(folder));
        _manager = new LicenseManager(options, _store, new LicenseClient(options, http), _fingerprint, _time);
        _mark = new ProtectedClockMark(Path.Combine(folder, "licencia.marca"));
        _trial = new TrialMarker(trialMarkerFile ?? TrialMarker.DefaultFile);
    }

    public LicenseOptions Options => _options;
    public string Fingerprint => _fingerprint.Compute();
    public string? KeySuffix => _manager.KeySuffix;
    public string? Key => _manager.Key;

    public DateTimeOffset Now => _time.GetUtcNow();
    public bool TrialUsed => _trial.Used;

    /// <summary>Estado local, sin llamadas de red.</summary>
    public LicenseState Resolve()
    {
        var local = _manager.Resolve();
        var now = Now;

        // Si el reloj quedó por detrás de la marca guardada, el token se verifica
        // contra la marca y no contra el reloj.
        var mark = _mark.Read();
        // Runs only when the saved mark is later than the clock and a token is stored. Otherwise
        // the manager's result stands unchanged.
        if (mark is { } mk && mk > now && _store.Load().Token is { } codedToken)
        {
            var (problem, codedPayload) = LicenseToken.Verify(codedToken, Fingerprint, mk, _options);
            // The status is recomputed using the mark as the current time. The payload falls back
            // to the manager's one when verification returns none.
            local = local with { Status = Map(problem, local.IsTrial), Payload = codedPayload ?? local.Payload };
        }

        // The mark is saved after the check, so the check above used the earlier mark. Because
        // Remember ignores earlier times, a clock that was set back never lowers it.
        _mark.Remember(now);
        // Every resolve records the clock, so even a status query writes the mark file.
        return Current = local;
    }

    /// <summary>Mapeo de TokenProblem a LicenseStatus.</summary>
    public static LicenseStatus Map(TokenProblem problem, bool isTrial) => problem switch
    {
        TokenProblem.None => isTrial ? LicenseStatus.TrialActive : LicenseStatus.Valid,
        TokenProblem.Missing => LicenseStatus.None,
        TokenProblem.Expired => LicenseStatus.Expired,
        TokenProblem.RevalidationDue => LicenseStatus.TrialWarning,
        TokenProblem.WrongHardware => LicenseStatus.WrongHardware,
        _ => LicenseStatus.Invalid,
    };

    /// <summary>Inicia la prueba; solo una por equipo.</summary>
    public async Task<LicenseState> StartTrialAsync(string email, string? name, string? company, CancellationToken ct = default)
    {
        // The trial is refused only when it was used and no token is stored. When a token exists,
        // the request still goes to the server.
        if (TrialUsed && _store.Load().Token is null)
        {
            var used = Resolve() with { Message = L.T("La prueba de 30 días ya se usó en este equipo. Active una clave o compre la licencia.") };
            return Current = used;
        }
        var server = await _manager.StartTrialAsync(email, name, company, ct);
        // The marker is written only after the server grants the trial, so a failed or refused
        // request does not use it up.
        if (server.Status is LicenseStatus.Valid or LicenseStatus.TrialActive) _trial.MarkUsed(Fingerprint);
        return Current = AfterChange(server);
    }

    public async Task<LicenseState> ActivateAsync(string key, string email, string? name, string? company, CancellationToken ct = default)
    {
        var server = await _manager.ActivateAsync(key, email, name, company, ct);
        return Current = AfterChange(server);
    }

    public async Task<LicenseState> RevalidateAsync(CancellationToken ct = default)
    {
        var server = await _manager.RevalidateAsync(ct);
        return Current = AfterChange(server);
    }

    public async Task<LicenseState> ReleaseAsync(CancellationToken ct = default)
    {
        var server = await _manager.ReleaseAsync(ct);
        return Current = AfterChange(server);
    }

    public bool ShouldRevalidate(LicenseState state) => _manager.ShouldRevalidate(state);

    /// <summary>Tras cualquier cambio se vuelve a resolver el estado local y se le
    /// añaden el mensaje y el texto del servidor.</summary>
    private LicenseState AfterChange(LicenseState fromServer)
    {
        // The status comes from the stored token as resolved again, not from the server's reply,
        // except where Worst lets the server override it.
        var local = Resolve();
        return local with { Message = fromServer.Message, Text = fromServer.Text, Status = Worst(local.Status, fromServer.Status) };
    }

    /// <summary>Un servidor incoherente no puede ocultar el vencimiento ni el bloqueo:
    /// manda lo peor de los dos.</summary>
    private static LicenseStatus Worst(LicenseStatus local, LicenseStatus server) =>
        server is LicenseStatus.Expired or LicenseStatus.Blocked ? server : local;

    /// <summary>Publica el token en la tabla compartida para que el servicio lo verifique.</summary>
    public Task PublishAsync(CyriLinDbContext db, CancellationToken ct = default)
        => SharedLicense.PublishAsync(db, _store.Load().Token, Current.IsTrial, Now, ct);
}
