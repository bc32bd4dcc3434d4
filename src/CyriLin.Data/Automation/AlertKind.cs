namespace CyriLin.Data.Automation;

/// <summary>
/// Kind of operational alert.
/// </summary>
public enum AlertKind
{
    /// <summary>A device stopped responding.</summary>
    Offline = 0,

    /// <summary>An automatic download failed.</summary>
    DownloadFailed = 1,

    /// <summary>Device memory is nearly full.</summary>
    MemoryHigh = 2,
}
