using CyriLin.Core.Localization;

namespace CyriLin.Data.Automation;

/// <summary>
/// Avisos que deben verse de un vistazo. Se calculan bajo demanda del Estado
/// ya cargado, sin BD extra y sin hilos. La fuente es el último resultado
/// conocido de cada reloj (Estado en vivo + Scheduler.status.json): el resumen
/// importa, no el histórico.
/// </summary>
public static class Alerts
{
    /// <summary>Un último ciclo más viejo que esto ya no cuenta (aviso
    /// desactualizado).</summary>
    public static readonly TimeSpan MaxResultAge = TimeSpan.FromHours(24);

    /// <summary>Lo que hay que mirar, ordenado por tipo de aviso y después
    /// por reloj.</summary>
    public static IReadOnlyList<AlertItem> Build(
        IEnumerable<DeviceLiveState> live, SchedulerStatus status,
        SchedulerSettings settings, DateTime nowUtc)
    {
        var list = new List<AlertItem>();
        // Materialized once because the live states are walked twice, once for the active ids and
        // once for offline clocks.
        var rows = live.ToList();
        // Los huérfanos del estado (reloj desactivado o borrado) no cuentan.
        var activeIds = rows.Select(d => d.DeviceId).ToHashSet();

        // 1) Derivado del estado en vivo: relojes que no responden.
        foreach (var d in rows.Where(d => d.Online == false))
            list.Add(new AlertItem(AlertKind.Offline, d.DeviceId, d.Name,
                L.F("{0}: el reloj no responde.", d.Name)));

        var last = status.LastRunEndUtc;
        // With no finished cycle, or one that ended more than 24 hours ago, only offline alerts
        // are returned.
        if (last == null || nowUtc - last.Value > MaxResultAge) return Sort(list);
        // Clamped to 1..100. With no live rows, the filter below keeps every status row.
        int limit = Math.Clamp(settings.MemoryAlertPercent, 1, 100);

        // 2) Lo que quedó del último ciclo automático.
        foreach (var d in status.Devices.Where(r => activeIds.Count == 0 || activeIds.Contains(r.DeviceId)))
        {
            if (!d.Ok) list.Add(new AlertItem(AlertKind.DownloadFailed, d.DeviceId, d.Name,
                L.F("{0}: falló la descarga automática de las {1:HH:mm} ({2}).",
                    d.Name, d.AtUtc.ToLocalTime(), d.Message)));

            // Strictly above the limit: at 90, a clock at 90% gives no alert and one at 91% does.
            // A null percentage gives none.
            if (d.MemoryPercent is int pct && pct > limit)
                list.Add(new AlertItem(AlertKind.MemoryHigh, d.DeviceId, d.Name, L.F(
                    "{0}: memoria de marcas al {1}%. Descargue y borre las marcas del reloj.",
                    d.Name, pct)));
        }
        return Sort(list);
    }

    // Por tipo de aviso; alfabético por reloj dentro de cada tipo.
    private static List<AlertItem> Sort(List<AlertItem> list) => list
        .OrderBy(a => a.Kind).ThenBy(a => a.Device, StringComparer.CurrentCultureIgnoreCase).ToList();
}
