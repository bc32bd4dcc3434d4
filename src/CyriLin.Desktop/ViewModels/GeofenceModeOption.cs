/*
 * Pairs a geofence acceptance mode with its label and keeps a fixed list of the choices.
 */
using System.Collections.Generic;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Opción del combo de modo de aceptación por geocerca.</summary>
public sealed record GeofenceModeOption(GeofenceMode Mode, string Name)
{
    /// <summary>
    /// Holds one entry each for Off, Flag and Reject, in that order.
    /// </summary>
    public static readonly IReadOnlyList<GeofenceModeOption> All = new[]
    {
        new GeofenceModeOption(GeofenceMode.Off, "No revisar la ubicación"),
        new GeofenceModeOption(GeofenceMode.Flag,
            "Aceptar y marcar \"fuera de zona\""),
        new GeofenceModeOption(GeofenceMode.Reject, "Rechazar la marca"),
    };

    /// <summary>
    /// Replaces the record's generated member listing, so the text shown is L.T applied to Name.
    /// </summary>
    public override string ToString() => L.T(Name);
}
