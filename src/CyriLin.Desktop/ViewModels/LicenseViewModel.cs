using System.Net.Mail;
using Avalonia.Media;
using Avalonia.Threading;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Licensing;
using CyriLin.Desktop.Views;
using Dravonix.Licencias.Cliente;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Ventana de licencia: ver estado, activar una clave y revalidar/liberar el
/// equipo. Toda la lógica vive en <see cref="ProductLicense" />; aquí solo se
/// pinta y se llama.
/// </summary>
public partial class LicenseViewModel : ObservableObject
{
    private readonly ProductLicense _license;
    private readonly IDbContextFactory<CyriLinDbContext>? _db;
    private readonly bool _bypass;

    public LicenseViewModel(
        ProductLicense license,
        IDbContextFactory<CyriLinDbContext>? db,
        bool? developerBypass = null)
    {
        _license = license;
        _db = db;
        // An explicit argument overrides the global bypass. Null means the global setting is used.
        _bypass = developerBypass ?? BiometricoLicense.DeveloperBypass;
        State = license.Resolve();
        // The gate reads this view model's live State through the lambda, so it follows every
        // later Set. Each new instance replaces the gate that an earlier one installed.
        LicenseGate.IsAllowed = () => IsAllowed;
        // Every text of the page comes from L, so a language change re-reads them all, on the UI
        // thread where the page's buttons and progress bar read them.
        L.Changed += () => Dispatcher.UIThread.Post(() => OnPropertyChanged(string.Empty));
    }

    /// <summary>Se dispara cada vez que cambia el estado de la licencia.</summary>
    public event Action? Changed;

    /// <summary>Confirmación antes de una acción destructiva de la licencia.</summary>
    public Func<string, string, string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>Abre un enlace con el sistema (web de compra, correo).</summary>
    public Action<string>? OpenUrl { get; set; }

    /// <summary>Hay un mensaje pendiente de mostrar.</summary>
    public bool HasMessage => Message.Length > 0;

    /// <summary>
    /// Modo desarrollador efectivo. La vista lo muestra aparte, para que nadie
    /// encuentre el programa abierto sin licencia sin una explicación.
    /// </summary>
    public bool IsDeveloperMode => _bypass;

    /// <summary>
    /// The bypass allows use whatever the licence status is.
    /// </summary>
    public bool IsAllowed => _bypass || BiometricoLicense.IsAllowed(State.Status);
    public bool IsLocked => !IsAllowed;

    /// <summary>
    /// Every property that reads State must be listed here, or the view keeps its old value after
    /// State changes. DaysLeft, TrialProgress and the warning also depend on the clock, and they
    /// refresh only when State changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAllowed), nameof(IsLocked), nameof(StatusText), nameof(StatusDetail), nameof(Tone), nameof(ToneBrush), nameof(ToneSoftBrush), nameof(StatusIcon), nameof(ShowWarning), nameof(WarningText), nameof(CanStartTrial), nameof(HasLicense), nameof(ShowBuy), nameof(HolderText), nameof(ExpiresText), nameof(DevicesText), nameof(KeyText), nameof(DaysLeft), nameof(TrialProgress), nameof(ShowTrialProgress))]
    private LicenseState _state = LicenseState.None;

    // Datos que escribe el usuario para iniciar la prueba o activar la clave.
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _company = "";
    [ObservableProperty] private string _key = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))] private string _message = "";
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private bool _isBusy;

    /// <summary>No hay licencia y la prueba aún no se usó en este equipo.</summary>
    public bool CanStartTrial => State.Status == LicenseStatus.None && !_license.TrialUsed;

    /// <summary>Hay una clave guardada en este equipo.</summary>
    public bool HasLicense => State.Status != LicenseStatus.None;

    /// <summary>
    /// Se ofrece comprar salvo con una licencia comprada vigente (activa o sin
    /// revalidar); si la clave es de prueba, siempre.
    /// </summary>
    public bool ShowBuy => State.Status is not (LicenseStatus.Valid or LicenseStatus.TrialWarning) || State.IsTrial;

    public int? DaysLeft => State.DaysLeft(_license.Now);

    /// <summary>
    /// Fracción transcurrida del plazo, de 0 a 1. Da 0 si no hay plazo o no se
    /// conocen los días restantes.
    /// </summary>
    public double TrialProgress
    {
        get
        {
            if (State.TotalDays is not { } total || DaysLeft is not { } left) return 0;
            // Example: total 30 and 12 days left give 18/30 = 0.6. If more days are left than the
            // total, or the value is negative, the result is clamped to the 0..1 range.
            return Math.Clamp((double)(total - left) / total, 0d, 1d);
        }
    }

    /// <summary>La barra de avance del plazo se muestra solo con una prueba de plazo conocido.</summary>
    public bool ShowTrialProgress => State.IsTrial && State.TotalDays is > 0;

    /// <summary>Alerta cuando el programa está habilitado y quedan 5 días o menos.</summary>
    public bool ShowWarning => IsAllowed && !_bypass && DaysLeft is { } d && d <= 5;

    public string WarningText =>
        !ShowWarning ? ""
        : !State.IsTrial ? L.F("La licencia vence en {0} día(s).", DaysLeft)
        : L.F("La prueba vence en {0} día(s). Compre la licencia (pago único de {1}) para seguir usando el programa.",
            DaysLeft, "USD 49.99");

    /// <summary>
    /// A trial turns amber at the same 5-day threshold as the warning. None and any status not
    /// listed here show as red.
    /// </summary>
    public string Tone => State.Status switch
    {
        LicenseStatus.Valid => "green",
        LicenseStatus.TrialActive => ShowWarning ? "amber" : "green",
        LicenseStatus.TrialWarning => "amber",
        _ => "red",
    };

    public IBrush ToneBrush => Brush.Parse(Tone switch
    {
        "green" => "#16A34A",
        "amber" => "#D97706",
        _ => "#DC2626",
    });

    /// <summary>
    /// These are the same colours with a 1A alpha prefix, which gives a faint background tint.
    /// </summary>
    public IBrush ToneSoftBrush => Brush.Parse(Tone switch
    {
        "green" => "#1A16A34A",
        "amber" => "#1AD97706",
        _ => "#1ADC2626",
    });

    /// <summary>
    /// The alert icon appears only with the red tone, so amber states still show the check.
    /// </summary>
    public IImage StatusIcon => NavIcons.Get(Tone == "red" ? "alert" : "check");
    public IImage TitleIcon => NavIcons.Get("key");

    public string StatusText => State.Status switch
    {
        LicenseStatus.TrialActive => L.F("Prueba: quedan {0} día(s)", DaysLeft ?? 0),
        LicenseStatus.Valid => L.T("Licencia activa"),
        LicenseStatus.TrialWarning => L.T("Licencia activa (sin revalidar)"),
        LicenseStatus.None => L.T("Sin licencia"),
        LicenseStatus.Expired => State.IsTrial ? L.T("La prueba de 30 días terminó") : L.T("Licencia vencida"),
        LicenseStatus.Blocked => L.T("Licencia sin revalidar"),
        LicenseStatus.Revoked => L.T("Licencia revocada"),
        _ => L.T("Licencia no válida en este equipo"),
    };

    public string StatusDetail => State.Status switch
    {
        LicenseStatus.TrialActive =>
            L.F("Programa completo hasta el {0:d}. Después necesita la licencia: pago único de {1} por PC, con actualizaciones 1.x.",
                State.ExpiresUtc?.LocalDateTime, "USD 49.99"),
        LicenseStatus.Valid => L.F("Pago único, versión {0}.x, en este equipo.", 1),
        LicenseStatus.TrialWarning => L.T("No se pudo hablar con el servidor de licencias. Conéctese a internet y pulse Revalidar antes de 14 días."),
        LicenseStatus.None => L.T("Inicie la prueba de 30 días (programa completo) o active su clave."),
        LicenseStatus.Blocked => L.T("Hace más de 21 días que no se revalida. Conéctese a internet y pulse Revalidar."),
        LicenseStatus.Revoked => L.T("La licencia fue revocada. Contacte a soporte."),
        LicenseStatus.Expired => L.F("Compre la licencia (pago único de {0}) y actívela aquí. Sus datos están guardados y todo vuelve al activar.", "USD 49.99"),
        _ => L.T("El comprobante no corresponde a este equipo o a este producto. Active su clave de nuevo."),
    };

    public string HolderText => State.Holder;
    public string ExpiresText
    {
        get
        {
            if (State.ExpiresUtc is { } exp) return exp.LocalDateTime.ToString("d");
            return State.Status == LicenseStatus.Valid ? L.T("Sin vencimiento (pago único)") : "-";
        }
    }
    /// <summary>
    /// When MaxActivations is zero or less, no device count is shown.
    /// </summary>
    public string DevicesText => State.MaxActivations > 0
        ? L.F("{0} de {1}", State.ActiveDevices, State.MaxActivations) : "-";
    /// <summary>
    /// Only the stored suffix of the key is ever displayed.
    /// </summary>
    public string KeyText =>
        string.IsNullOrEmpty(_license.KeySuffix) ? "-" : "BIOMETRICO-•••••-•••••-•••••-•" + _license.KeySuffix;

    /// <summary>Primeros 16 caracteres de la huella del equipo, para dictarlos a soporte.</summary>
    public string FingerprintText => _license.Fingerprint[..16];
    public string ContactText => "soporte@proveedor.example";
    public string PriceText => L.F("Comprar licencia ({0})", "USD 49.99");

    private void Set(LicenseState s, string? okText = null)
    {
        State = s;
        // Se nombra sin depender del español: si vino del servidor va por su
        // código (el cliente no lo traduce), si no su texto es el de este lado.
        string? shown = s.Text is { } t ? LibraryText(t) : s.Message;
        // A message that blocks use wins over the success text. The success text appears only when
        // the program ends up allowed. The last branch is reached only while allowed, so it shows
        // as a notice. If nothing matches, the message stays empty, since RunAsync cleared it.
        if (!string.IsNullOrEmpty(shown) && !IsAllowed) Show(shown, true);
        else if (okText is not null && IsAllowed) Show(okText, false);
        else if (!string.IsNullOrEmpty(shown)) Show(shown, !IsAllowed);
        Changed?.Invoke();
    }

    /// <summary>Muestra un mensaje (error rojo o aviso verde) en el pie de la ventana.</summary>
    private void Show(string text, bool error)
    {
        Message = text;
        MessageIsError = error;
    }

    /// <summary>
    /// Traduce un mensaje de la biblioteca según su código estable. Un código
    /// desconocido (lo deja un servidor más nuevo) se muestra tal cual, con su
    /// argumento si lo trae.
    /// </summary>
    public static string LibraryText(LicenseText t) => t.Key switch
    {
        "LicNoServer" => L.T("No hay servidor de licencias configurado."),
        "LicNoContact" => L.F("No se pudo contactar el servidor de licencias ({0}). Revise internet.", t.Argument),
        "LicNoAnswer" => L.T("El servidor de licencias no respondió a tiempo. Intente de nuevo."),
        "LicTooMany" => L.T("Demasiados intentos. Espere un minuto."),
        "LicUnreadable" => L.T("No se entendió la respuesta del servidor de licencias."),
        "LicHttpStatus" => L.F("El servidor de licencias respondió con un error ({0}).", t.Argument),
        _ => t.Argument is null ? t.Key : t.Key + " (" + t.Argument + ")",
    };

    private async Task RunAsync(Func<Task> work)
    {
        // A second command started while one is running is dropped, not queued.
        if (IsBusy) return;
        IsBusy = true;
        // Clears the previous result so an old error does not stay next to a new attempt.
        Message = "";
        try
        {
            await work();
            // Publishing runs only after the work returns without throwing. That includes input
            // rejected by validation, because those paths just return. PublishAsync swallows its
            // own errors, so the catch below only sees failures from the work.
            await PublishAsync();
        }
        catch (Exception ex)
        {
            // Shows the innermost exception's message rather than a wrapper's.
            Show(ex.GetBaseException().Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Publica el estado de la licencia en la base de datos. Nunca arriesga la
    /// operación del usuario: si no hay base o falla, se ignora sin más.
    /// </summary>
    public async Task PublishAsync()
    {
        if (_db is null) return;
        try
        {
            // A short-lived context is created for each publish and disposed afterwards.
            await using var ctx = await _db.CreateDbContextAsync();
            await _license.PublishAsync(ctx);
        }
        catch
        {
            // el estado publicado es solo una vista adicional
        }
    }

    public async Task StartupAsync()
    {
        // Publishes the state loaded in the constructor first, so the database is updated even if
        // the revalidation below fails offline. A successful revalidation publishes again through
        // RunAsync.
        await PublishAsync();
        // Aprovecha la apertura para renovar la confianza offline cuando toque:
        // así un equipo que se usa a diario no llega a quedar bloqueado.
        if (_license.ShouldRevalidate(State))
            await RunAsync(async () => Set(await _license.RevalidateAsync()));
    }

    [RelayCommand]
    private Task StartTrialAsync() => RunAsync(async () =>
    {
        // For a trial, name and email are both required. Company is optional and is sent as null
        // when blank.
        if (!MailAddress.TryCreate(Email.Trim(), out _) || string.IsNullOrWhiteSpace(Name))
        {
            Show(L.T("Escriba su nombre y un correo válido (ahí llega la clave de prueba)."), true);
            return;
        }
        var s = await _license.StartTrialAsync(Email.Trim(), Name.Trim(),
            Company.Trim().Length == 0 ? null : Company.Trim());
        Set(s, L.F("Prueba de {0} días iniciada. ¡Bienvenido!", 30));
    });

    [RelayCommand]
    private Task ActivateAsync() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(Key))
        {
            Show(L.T("Escriba la clave que recibió por correo."), true);
            return;
        }
        // Se pide el correo con el que se compró la licencia.
        if (!MailAddress.TryCreate(Email.Trim(), out _))
        {
            Show(L.T("Escriba el correo con que compró la licencia."), true);
            return;
        }
        // Activation requires only key and email. Name may be sent empty.
        var s = await _license.ActivateAsync(Key.Trim(), Email.Trim(), Name.Trim(),
            Company.Trim().Length == 0 ? null : Company.Trim());
        Set(s, L.T("Licencia activada en este equipo. ¡Gracias por su compra!"));
        // The key is cleared only on success, so a rejected key stays in the box for correction.
        if (IsAllowed) Key = "";
    });

    [RelayCommand]
    private Task RevalidateAsync() => RunAsync(async () =>
        Set(await _license.RevalidateAsync(), L.T("Licencia revalidada.")));

    [RelayCommand]
    private async Task ReleaseAsync()
    {
        // Confirmation runs before RunAsync, so the dialog opens even while another command is
        // busy.
        if (ConfirmAsync is not null && !await ConfirmAsync(
                L.T("Liberar este equipo"),
                L.T("La licencia dejará de funcionar en esta PC y quedará libre para activarla en otra. Sus datos no se borran. ¿Continuar?"),
                L.T("Liberar"))) return;
        await RunAsync(async () => Set(await _license.ReleaseAsync(), L.T("Equipo liberado.")));
    }

    [RelayCommand]
    private void Buy() => OpenUrl?.Invoke("https://www.proveedor.example/Productos/biometrico");

    [RelayCommand]
    private void Contact() => OpenUrl?.Invoke("mailto:soporte@proveedor.example?subject=" + Uri.EscapeDataString("Licencia Dravonix Biométrico"));
}
