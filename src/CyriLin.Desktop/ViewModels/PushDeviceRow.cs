/*
 * Immutable row for the push device list whose display values are computed on each read:
 * translated status text, local last-seen time, online state from the last poll, and a capability
 * summary parsed from Options.
 */
using System;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data.Reports;
using CyriLin.Service.Push;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Fila de la bandeja de push en la pantalla de dispositivos.
/// </summary>
public sealed record PushDeviceRow(int Id, string Name, string Serial, string? Host,
    DeviceProtocol Protocol, PushApproval Status, DateTime? LastSeenUtc, int PendingCommands, string? Info,
    string? Options = null)
{
    public string Capabilities => PushCapabilities.Parse(Options).Summary;
    /// <summary>
    /// Takes the current language when the row is built, unless set explicitly.
    /// </summary>
    public string Lang { get; init; } = L.Language;

    /// <summary>
    /// A pending device on TCP gets its own label; any status other than Pending or Approved reads
    /// as rejected.
    /// </summary>
    public string StatusText => Protocol == DeviceProtocol.Tcp && Status == PushApproval.Pending
        ? L.T("Pendiente (hoy es TCP)")
        : Status switch
        {
            PushApproval.Pending => L.T("Pendiente"),
            PushApproval.Approved => L.T("Aprobado"),
            _ => L.T("Rechazado")
        };

    /// <summary>Sondeo reciente: ver DeviceToday.PushOnlineWindow.</summary>
    public bool Online =>
        LastSeenUtc.HasValue && DateTime.UtcNow - LastSeenUtc.Value <= DeviceToday.PushOnlineWindow;

    /// <summary>
    /// Converts the UTC time to local and appends a dot while Online holds.
    /// </summary>
    public string LastSeen => LastSeenUtc.HasValue
        ? LastSeenUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + (Online ? "  ●" : "")
        : L.T("Nunca");

    public bool IsPending => Status == PushApproval.Pending;
}
