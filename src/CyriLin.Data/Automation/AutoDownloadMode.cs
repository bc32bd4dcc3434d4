using System.Text.Json.Serialization;

namespace CyriLin.Data.Automation;

/// <summary>
/// How the app downloads attendance from devices automatically.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AutoDownloadMode
{
    /// <summary>No automatic downloads; downloads are manual only.</summary>
    Off = 0,

    /// <summary>Downloads run inside the app while it is open.</summary>
    InApp = 1,

    /// <summary>Downloads run in a background service.</summary>
    Service = 2,
}
