/*
 * Manages users and biometrics on a push-mode clock by turning each write into a protocol command
 * string and queuing it on the PushDevice for the clock to collect later. Reads take the user list
 * from the device and the templates from the database rows recorded for this device. The
 * constructor parses the clock's reported functions once, and that result shapes both the
 * advertised EnrollmentCapabilities and the Rejects check run before each template upload. When
 * the clock has reported nothing (Caps.IsKnown false), the checks written here let the request
 * through.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Core;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Enrollment;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Data;

namespace CyriLin.Service.Push;

/// <summary>
/// Enrolamiento empujado: se encolan comandos y el reloj los toma en su próxima
/// consulta; el resultado llega de forma asíncrona. Las capacidades se filtran por
/// las funciones que el reloj informe por comunicación (<see cref="PushCapabilities"/>);
/// si el reloj no informa nada, el pedido se deja pasar y el error queda en la bitácora.
/// </summary>
public sealed class PushEnrollment : IBiometricEnrollment
{
    private readonly PushDevice _device;

    public PushEnrollment(PushDevice device)
    {
        _device = device;
        // Device is read with a null-conditional, so Parse gets null when the device has no
        // record.
        Caps = PushCapabilities.Parse(device.Device?.PushOptions);
        // The palm format string carries the palm version the clock reported, so stored palm
        // templates are labelled with the version this clock expects.
        int palmVersion = Caps.VersionOf(PushCapabilities.TypePalm);
        EnrollmentCapabilities c = new("zkteco",
            new Dictionary<BiometricType, string>
            {
                [BiometricType.Fingerprint] = "zkteco/finger",
                [BiometricType.Face] = "zkteco/biophoto",
                [BiometricType.Palm] = PushFormats.BioData(PushCapabilities.TypePalm, palmVersion),
            },
            new HashSet<BiometricType> { BiometricType.Fingerprint, BiometricType.Face, BiometricType.Palm },
            new HashSet<BiometricType> { BiometricType.Fingerprint, BiometricType.Face, BiometricType.Palm },
            new HashSet<BiometricType> { BiometricType.Fingerprint, BiometricType.Face, BiometricType.Palm });
        // The record copy attaches the Rejects method as the per-template filter, turns on long
        // card numbers, and enables per-user verify mode only if the clock reported it.
        Capabilities = c with { Rejects = Rejects, LongCards = true, VerifyPerUser = Caps.VerifyPerUser };
    }

    /// <summary>
    /// Capacidades informadas por el reloj en sus opciones de comunicación.
    /// </summary>
    public PushCapabilities Caps { get; }

    /// <inheritdoc />
    public EnrollmentCapabilities Capabilities { get; }

    /// <summary>Motivo de rechazo para escribir esta plantilla en este reloj; <c>null</c> si la admite.</summary>
    private string? Rejects(BiometricTemplate t)
    {
        if (t.Format == "zkteco/finger")
        {
            // Fingerprints are checked against the finger type with a fixed major value of 10,
            // since the finger format string has no version of its own.
            return Caps.Rejects(BiometricType.Fingerprint, PushCapabilities.TypeFinger, 10);
        }
        if (t.Format == "zkteco/biophoto")
        {
            // A face photo is refused only when the functions are known and lack photo support;
            // with unknown functions it passes.
            if (Caps.IsKnown && !Caps.BioPhoto)
            {
                return L.T("este reloj no acepta fotos de rostro");
            }
            return null;
        }
        // User pictures are never refused here.
        if (t.Format == "zkteco/userpic")
        {
            return null;
        }
        // Bio data formats carry their type and major version in the format string, and those
        // values are checked against what the clock reported.
        if (PushFormats.TryParseBioData(t.Format, out int type, out int major))
        {
            return Caps.Rejects(t.Type, type, major);
        }
        // Any format not matched above is refused, so UploadTemplatesAsync never queues an
        // unrecognised format.
        return L.T("formato distinto (enrolar en este reloj)");
    }

    public async Task<IReadOnlyList<EnrollmentUser>> GetUsersAsync(CancellationToken ct = default)
    {
        IReadOnlyList<BiometricUser> users = await _device.GetUsersAsync(ct);
        // A card number that does not parse as uint becomes 0, for example "ABC" gives 0 and
        // "12345" gives 12345. The raw text is kept as CardText either way.
        return users.Select(u => new EnrollmentUser(u.UserId, u.Name, (int)u.Privilege, u.Password,
            uint.TryParse(u.CardNumber, out uint cn) ? cn : 0,
            null, u.CardNumber, null)).ToList(); // CardText: el número tal como lo tiene el reloj
    }

    /// <summary>
    /// For the card, CardText wins; otherwise CardNumber is used if above 0, else an empty string.
    /// The group defaults to "1", and verify mode is sent only when the clock supports it per user.
    /// </summary>
    public Task UpsertUserAsync(EnrollmentUser user, CancellationToken ct = default)
        => _device.EnqueueAsync(
            PushProtocol.UpdateUser(user.UserId, user.Name, user.Privilege, user.Password,
                user.CardText ?? (user.CardNumber > 0 ? user.CardNumber.ToString() : ""),
                user.GroupId ?? "1",
                Caps.VerifyPerUser ? user.VerifyMode : null),
            L.F("Enviar usuario {0}", user.UserId), ct);

    public async Task<IReadOnlyList<BiometricTemplate>> GetTemplatesAsync(BiometricType type, CancellationToken ct = default)
    {
        // A fresh context is created per call and disposed at the end; AsNoTracking keeps the
        // read-only query from tracking entities.
        await using CyriLinDbContext db = await _device.Db.CreateDbContextAsync(ct);
        int deviceId = _device.Device.Id;
        // Templates come from the database rows whose source is this device, not from a live read
        // of the clock.
        return await db.Set<StoredTemplate>().AsNoTracking()
            .Where(t => t.SourceDeviceId == deviceId && t.Type == type)
            .Select(t => new BiometricTemplate(t.UserId, t.Type, t.Index, t.Format, t.Data, t.IsDuress))
            .ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task UploadTemplatesAsync(IReadOnlyList<BiometricTemplate> templates, CancellationToken ct = default)
    {
        // Templates are processed in order, and the first refused one throws: earlier templates
        // stay queued and later ones are not sent.
        foreach (BiometricTemplate t in templates)
        {
            string? why = Rejects(t);
            if (why != null)
            {
                throw new BiometricDeviceException(why);
            }
            // Template bytes travel as Base64 inside the command text.
            string data = Convert.ToBase64String(t.Data);
            string? command = t.Format switch
            {
                "zkteco/finger" => PushProtocol.UpdateFinger(t.UserId, t.Index, data),
                "zkteco/biophoto" => PushProtocol.UpdateBioPhoto(t.UserId, data),
                "zkteco/userpic" => PushProtocol.UpdateUserPic(t.UserId, data),
                _ when PushFormats.TryParseBioData(t.Format, out int type, out int major) => PushProtocol.UpdateBioData(t.UserId, type, t.Index, data, major, 0),
                _ => null,
            };
            if (command != null)
            {
                await _device.EnqueueAsync(command, L.F("Enviar plantilla de {0}", t.UserId), ct);
            }
        }
    }

    /// <inheritdoc />
    public async Task DeleteTemplatesAsync(string userId, BiometricType type, int? index = null, CancellationToken ct = default)
    {
        // With no index, every finger of the user is deleted; index 3 appends a tab and FID=3 to
        // delete only that finger. Face and any other type delete both face bio data types and the
        // photo.
        string[] commands = type switch
        {
            BiometricType.Fingerprint => [$"DATA DELETE FINGERTMP PIN={userId}"
                + (index == null ? "" : $"\tFID={index}")],
            BiometricType.Palm => [PushProtocol.DeleteBioData(userId, PushCapabilities.TypePalm)],
            _ => // rostro: ambos formatos y la foto
                [PushProtocol.DeleteBioData(userId, PushCapabilities.TypeFaceVisible),
                 PushProtocol.DeleteBioData(userId, PushCapabilities.TypeFaceNir),
                 PushProtocol.DeleteBioPhoto(userId)],
        };
        // Each command is queued separately under the same log description.
        foreach (string c in commands)
        {
            await _device.EnqueueAsync(c, L.F("Borrar plantillas de {0}", userId), ct);
        }
    }

    /// <inheritdoc />
    public Task DeleteUserAsync(string userId, CancellationToken ct = default)
        => _device.EnqueueAsync(PushProtocol.DeleteUser(userId), L.F("Borrar usuario {0}", userId), ct);

    /// <inheritdoc />
    public async Task<EnrollOutcome> EnrollOnDeviceAsync(
        string userId, BiometricType type, int index,
        IProgress<EnrollProgress>? progress = null, CancellationToken ct = default)
    {
        // A fingerprint request is refused only when the functions are known and no finger reader
        // is reported.
        if (type == BiometricType.Fingerprint && Caps.IsKnown && !Caps.Fingerprint)
        {
            return Failure(L.T("Este reloj no tiene lector de huella."));
        }
        string command;
        switch (type)
        {
            case BiometricType.Fingerprint:
                command = PushProtocol.EnrollFinger(userId, index);
                break;
            case BiometricType.Face:
                if (Caps.IsKnown && !Caps.FaceVisible && !Caps.FaceNir)
                {
                    return Failure(L.T("Este reloj no tiene rostro. Use \"Rostro desde foto\" si acepta fotos, o enrole en otro reloj."));
                }
                // Near-infrared face is chosen only when the clock reports it without visible
                // face; in every other case, unknown functions included, visible face is used.
                command = PushProtocol.EnrollBio(userId, Caps.FaceNir && !Caps.FaceVisible ? PushCapabilities.TypeFaceNir : PushCapabilities.TypeFaceVisible, 0);
                break;
            case BiometricType.Palm:
                if (Caps.IsKnown && !Caps.Palm)
                {
                    return Failure(L.T("Este reloj no tiene lector de palma."));
                }
                command = PushProtocol.EnrollBio(userId, PushCapabilities.TypePalm, 0);
                break;
            default:
                return Failure(L.T("Tipo de biometría no soportado."));
        }
        // Success here means only that the command was queued; the captured biometric reaches the
        // app later, and a failure then only shows in the log.
        await _device.EnqueueAsync(command, L.F("Enrolar {0} de {1}", TypeName(type), userId), ct);
        string msg = L.T("Pedido enviado: en la próxima consulta el reloj pedirá la biometría y la enviará a la app.")
            + (Caps.IsKnown ? "" : " " + L.T("El reloj aún no informó sus funciones: si no lo admite, el error quedará en la bitácora."));
        progress?.Report(new EnrollProgress(EnrollStage.Completed, 0, 0, msg));
        return new EnrollOutcome(true, EnrollStage.Completed, msg, null);
    }

    /// <summary>
    /// Any type other than face or palm is named as fingerprint.
    /// </summary>
    private static string TypeName(BiometricType t) => t switch
    {
        BiometricType.Face => L.T("rostro"),
        BiometricType.Palm => L.T("palma"),
        _ => L.T("huella"),
    };

    /// <summary>Desenlace de fallo con el código neutro del enrole.</summary>
    internal static EnrollOutcome Failure(string message)
        => new(false, EnrollStage.Failed, message, null);
}
