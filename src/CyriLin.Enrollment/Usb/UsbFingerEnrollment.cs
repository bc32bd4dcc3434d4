using CyriLin.Core.Localization;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Adapters.ZKTeco;

namespace CyriLin.Enrollment.Usb;

/// <summary>
/// Enrolamiento de una huella con un lector USB: tres capturas del mismo dedo, cada una
/// comparada con la primera, combinadas en una plantilla en el formato de los relojes.
/// </summary>
public static class UsbFingerEnrollment
{
    const int Samples = 3;

    /// <summary>
    /// A capture that does not match the first is reported as rejected and taken again. A capture
    /// the reader gives up on (null) ends the pass as cancelled.
    /// </summary>
    public static async Task<BiometricTemplate> EnrollAsync(IFingerprintScanner scanner, string userId, int finger,
        IProgress<EnrollProgress>? progress, CancellationToken ct)
    {
        var captures = new List<byte[]>();
        while (captures.Count < Samples)
        {
            var n = captures.Count + 1;
            progress?.Report(new EnrollProgress(EnrollStage.WaitingForSample, n, Samples,
                L.F("Ponga el dedo en el lector ({0} de {1})…", n, Samples)));
            var capture = await scanner.CaptureAsync(ct) ?? throw new OperationCanceledException(ct);
            if (captures.Count > 0 && scanner.Match(captures[0], capture) <= 0)
            {
                progress?.Report(new EnrollProgress(EnrollStage.SampleRejected, n, Samples,
                    L.T("No coincide con la primera captura: use el mismo dedo.")));
                continue;
            }
            captures.Add(capture);
            progress?.Report(new EnrollProgress(EnrollStage.SampleAccepted, n, Samples,
                L.F("Captura {0} de {1} correcta. Levante el dedo.", n, Samples)));
        }

        var merged = scanner.Merge(captures[0], captures[1], captures[2])
            ?? throw new InvalidOperationException(L.F("No se pudieron unir las 3 capturas (código {0}). Repita con el mismo dedo.",
                (scanner as ZkFingerSdkScanner)?.LastError));
        progress?.Report(new EnrollProgress(EnrollStage.Completed, Samples, Samples, L.T("Huella registrada con el lector USB.")));
        return new BiometricTemplate(userId, BiometricType.Fingerprint, finger, ZkTecoEnrollment.FingerFormat, merged);
    }
}
