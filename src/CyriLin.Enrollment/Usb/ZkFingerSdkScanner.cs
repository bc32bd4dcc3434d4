/*
 * Wraps the native libzkfp fingerprint SDK through P/Invoke. The constructor runs in order: start
 * the SDK, open the first reader, create a template cache and size the image buffer; a failing
 * step sets Status and stops, which leaves IsReady false. Callers check IsReady, then use
 * CaptureAsync, Match and Merge, which rely on the device and cache handles. Dispose frees
 * whatever was acquired.
 */
using System.Runtime.InteropServices;
using CyriLin.Core.Localization;

namespace CyriLin.Enrollment.Usb;

/// <summary>
/// El lector ZK9500 a través del ZKFinger SDK 10 (libzkfp). Abre el SDK, el primer lector y una
/// caché de plantillas al crearse; si algo falta, <see cref="IsReady"/> es false y
/// <see cref="Status"/> dice qué.
/// </summary>
public sealed class ZkFingerSdkScanner : IFingerprintScanner
{
    const string Sdk = "libzkfp";
    /// <summary>
    /// Parameter codes for image width and height, read through ZKFPM_GetParameters; their product
    /// sizes the image buffer.
    /// </summary>
    const int ParamWidth = 1, ParamHeight = 2;
    /// <summary>
    /// Capacity of the template buffers passed to acquire and merge. The SDK gets this size by ref,
    /// and the result is cut to the size it reports.
    /// </summary>
    const int MaxTemplate = 2048;
    static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(200);

    [DllImport(Sdk)] static extern int ZKFPM_Init();
    [DllImport(Sdk)] static extern int ZKFPM_Terminate();
    [DllImport(Sdk)] static extern int ZKFPM_GetDeviceCount();
    [DllImport(Sdk)] static extern IntPtr ZKFPM_OpenDevice(int index);
    [DllImport(Sdk)] static extern int ZKFPM_CloseDevice(IntPtr device);
    [DllImport(Sdk)] static extern int ZKFPM_GetParameters(IntPtr device, int code, byte[] value, ref uint size);
    [DllImport(Sdk)] static extern int ZKFPM_AcquireFingerprint(IntPtr device, byte[] image, uint imageSize, byte[] template, ref uint templateSize);
    [DllImport(Sdk)] static extern IntPtr ZKFPM_DBInit();
    [DllImport(Sdk)] static extern int ZKFPM_DBFree(IntPtr db);
    [DllImport(Sdk)] static extern int ZKFPM_DBMerge(IntPtr db, byte[] t1, byte[] t2, byte[] t3, byte[] merged, ref uint mergedSize);
    [DllImport(Sdk)] static extern int ZKFPM_DBMatch(IntPtr db, byte[] a, uint aSize, byte[] b, uint bSize);

    /// <summary>
    /// Set as soon as Init succeeds, so Dispose still calls Terminate when opening the reader or
    /// the cache fails afterwards.
    /// </summary>
    readonly bool _initialized;
    readonly IntPtr _device, _db;
    /// <summary>
    /// Stays empty when the constructor stops early, so a reader that never opened gets a
    /// zero-length image buffer.
    /// </summary>
    readonly byte[] _image = [];

    public ZkFingerSdkScanner()
    {
        try
        {
            // 0 is OK and 1 means already started; errors are negative.
            if (ZKFPM_Init() < 0) { Status = L.T("No se pudo iniciar ZKFinger SDK."); return; }
            _initialized = true;
            if (ZKFPM_GetDeviceCount() <= 0) { Status = L.T("Lector no detectado: conecte el ZK9500 por USB."); return; }
            _device = ZKFPM_OpenDevice(0);
            if (_device == IntPtr.Zero) { Status = L.T("No se pudo abrir el lector USB (¿lo usa otro programa?)."); return; }
            _db = ZKFPM_DBInit();
            if (_db == IntPtr.Zero) { Status = L.T("No se pudo iniciar ZKFinger SDK."); return; }
            // Each Parameter call decodes 4 bytes as an int, so a 300 by 400 reader gives a
            // 120000-byte buffer.
            _image = new byte[Parameter(ParamWidth) * Parameter(ParamHeight)];
        }
        catch (DllNotFoundException)
        {
            Status = L.T("Lector no detectado: instale ZKFinger SDK (libzkfp.dll) y conecte el ZK9500.");
        }
        catch (EntryPointNotFoundException)
        {
            // A libzkfp without the SDK 10 functions.
            Status = L.T("La versión de ZKFinger SDK instalada no es compatible (se necesita la 10).");
        }
    }

    int Parameter(int code)
    {
        // Starts zeroed, so any bytes the SDK leaves unwritten decode as zero.
        var value = new byte[4];
        uint size = 4;
        ZKFPM_GetParameters(_device, code, value, ref size);
        return BitConverter.ToInt32(value);
    }

    public string Status { get; } = "";

    /// <summary>
    /// Needs both handles, because capture uses the device and Match and Merge use the cache.
    /// </summary>
    public bool IsReady => _device != IntPtr.Zero && _db != IntPtr.Zero;

    /// <summary>Result of the last merge (0 = OK).</summary>
    internal int LastError { get; private set; }

    /// <summary>Asks the reader every 200 ms until a finger gives a template; null when cancelled.</summary>
    public async Task<byte[]?> CaptureAsync(CancellationToken ct)
    {
        var template = new byte[MaxTemplate];
        while (!ct.IsCancellationRequested)
        {
            var size = (uint)template.Length;
            // A zero return means a template was produced. The size comes back as the bytes
            // written, and only those are returned.
            if (ZKFPM_AcquireFingerprint(_device, _image, (uint)_image.Length, template, ref size) == 0)
                return template[..(int)size];
            // A cancellation during the wait ends the loop with null instead of throwing;
            // UsbFingerEnrollment turns that null into a cancellation.
            try { await Task.Delay(Poll, ct); }
            catch (OperationCanceledException) { break; }
        }
        return null;
    }

    public byte[]? Merge(byte[] first, byte[] second, byte[] third)
    {
        var merged = new byte[MaxTemplate];
        var size = (uint)merged.Length;
        // Kept so that UsbFingerEnrollment can show the SDK code when the merge returns null.
        LastError = ZKFPM_DBMerge(_db, first, second, third, merged, ref size);
        return LastError == 0 ? merged[..(int)size] : null;
    }

    /// <summary>The SDK's score: above 0 when both are the same finger.</summary>
    public int Match(byte[] a, byte[] b) => ZKFPM_DBMatch(_db, a, (uint)a.Length, b, (uint)b.Length);

    /// <summary>
    /// Frees in the reverse order of acquisition: the cache, then the reader, then the SDK.
    /// </summary>
    public void Dispose()
    {
        if (_db != IntPtr.Zero) ZKFPM_DBFree(_db);
        if (_device != IntPtr.Zero) ZKFPM_CloseDevice(_device);
        if (_initialized) ZKFPM_Terminate();
    }
}
