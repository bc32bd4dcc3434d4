using CyriLin.Data.Diagnostics;
using Velopack;

namespace CyriLin.Desktop.Services;

/// <summary>
/// Actualizaciones de la app con Velopack: el origen (carpeta o https) y el canal salen de
/// <see cref="UpdateSettings"/>. Solo una app instalada con su instalador puede actualizarse.
/// </summary>
public static class UpdateService
{
    /// <summary>Primer arranque tras la instalación (lo marca el gancho de Velopack en Program).</summary>
    public static bool JustInstalled { get; set; }

    /// <summary>Versión a la que se acaba de actualizar, o null.</summary>
    public static string? JustUpdatedTo { get; set; }

    private static UpdateManager Manager(UpdateSettings s) =>
        new(s.Url, new UpdateOptions { ExplicitChannel = s.Channel });

    /// <summary>Solo lee la instalación propia, una vez; la carpeta del programa hace de origen.</summary>
    private static readonly Lazy<UpdateManager?> Installation = new(() =>
    {
        try { return new UpdateManager(AppContext.BaseDirectory); }
        catch { return null; }
    });

    public static bool IsInstalled => Installation.Value?.IsInstalled == true;

    /// <summary>La versión instalada; fuera del instalador, la del ensamblado.</summary>
    public static string CurrentVersion =>
        (Installation.Value is { IsInstalled: true } m ? m.CurrentVersion?.ToString() : null)
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>La versión nueva del canal, o null si la app está al día.</summary>
    public static Task<UpdateInfo?> CheckAsync(UpdateSettings settings) => Manager(settings).CheckForUpdatesAsync();

    /// <summary>Descarga la versión (avance de 0 a 100), la aplica y reinicia la app.</summary>
    public static async Task DownloadAndRestartAsync(UpdateSettings settings, UpdateInfo info, Action<int> progress)
    {
        var manager = Manager(settings);
        await manager.DownloadUpdatesAsync(info, progress);
        manager.ApplyUpdatesAndRestart(info.TargetFullRelease);
    }
}
