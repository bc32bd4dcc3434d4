/*
 * Supplies the choices for the report screen's combo boxes and the row type for its grid. Each
 * option's ToString gives its display text: report kinds show the title from
 * AttendanceReports.Title, and periods pass their Spanish name through L.T. ReportRowView holds
 * cells already formatted as text, plus a row style.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using CyriLin.Core.Localization;
using CyriLin.Data.Reports;
using CyriLin.Data.Security;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.Win32;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Opción del ComboBox de tipo de reporte (texto = título localizado).</summary>
public sealed record ReportKindOption(AttendanceReportKind Kind)
{
    /// <summary>
    /// Five report kinds, listed in combo-box order.
    /// </summary>
    public static readonly IReadOnlyList<ReportKindOption> All =
    [
        new(AttendanceReportKind.Daily),
        new(AttendanceReportKind.Lateness),
        new(AttendanceReportKind.Overtime),
        new(AttendanceReportKind.Payroll),
        new(AttendanceReportKind.Absences)
    ];
    /// <summary>
    /// A combo box shows an item's ToString, so the text is the report title rather than the enum
    /// name.
    /// </summary>
    public override string ToString() => AttendanceReports.Title(Kind);
}

/// <summary>Periodo rápido predefinido.</summary>
public sealed record PeriodOption(ReportPeriod Period, string Name)
{
    /// <summary>
    /// The names are lookup keys for L.T, not final text.
    /// </summary>
    public static readonly IReadOnlyList<PeriodOption> All =
    [
        new(ReportPeriod.Week, "Semana (lunes a domingo)"),
        new(ReportPeriod.Fortnight, "Quincena"),
        new(ReportPeriod.Month, "Mes"),
        new(ReportPeriod.Custom, "Rango personalizado")
    ];
    /// <summary>
    /// Translated on each call, not stored already translated.
    /// </summary>
    public override string ToString() => L.T(Name);
}

/// <summary>Una fila ya formateada (texto) para la grilla del reporte.</summary>
public sealed record ReportRowView(IReadOnlyList<string> Cells, RowStyle Style);
