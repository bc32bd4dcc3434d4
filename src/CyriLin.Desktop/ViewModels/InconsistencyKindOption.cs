using CommunityToolkit.Mvvm.ComponentModel;
using CyriLin.Core.Localization;
using CyriLin.Data.Reports;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Un tipo de reporte de inconsistencias para la lista del combo de
/// la página Reportes.</summary>
public sealed record InconsistencyKindOption(InconsistencyReportKind Kind, string Name)
{
    /// <summary>
    /// Name holds the source text and is translated on each display, so the combo follows the
    /// current language.
    /// </summary>
    public override string ToString() => L.T(Name);

    /// <summary>
    /// The order here is the order shown in the combo.
    /// </summary>
    public static readonly IReadOnlyList<InconsistencyKindOption> All =
    [
        new(InconsistencyReportKind.TimeCard, "Tarjeta de asistencias analizada"),
        new(InconsistencyReportKind.Totals, "Total de inconsistencias"),
        new(InconsistencyReportKind.Detail, "Detalle de inconsistencias"),
    ];
}
