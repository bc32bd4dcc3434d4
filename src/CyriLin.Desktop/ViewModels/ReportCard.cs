using Avalonia.Media;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Reports;
using CyriLin.Desktop.Views;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Un informe dentro de una familia de la galería: su miniatura estática (una ficha
/// ilustrada, sin localizar), su título y su descripción. La galería los agrupa en
/// familias por pestaña.
/// </summary>
public sealed record ReportCard(
    string Key,
    string TitleKey,
    string DescriptionKey,
    string Icon,
    int Tab,
    string Thumbnail)
{
    /// <summary>
    /// The title is looked up on every read rather than stored, so it follows the current language.
    /// In All the lookup key is the Spanish text itself.
    /// </summary>
    public string Title => L.T(TitleKey);
    /// <summary>
    /// Key, not these texts, is what AttendanceKind and InconsistencyKind match on. Renaming a
    /// card's title or description never changes which sheet it requests, but changing its Key
    /// does.
    /// </summary>
    public string Description => L.T(DescriptionKey);
    /// <summary>
    /// The image is fetched by name on every read. Icon is a NavIcons name such as "excel",
    /// separate from Key, so several cards may share one icon.
    /// </summary>
    public IImage IconImage => NavIcons.Get(Icon);

    /// <summary>
    /// Las barras de la miniatura, como fracción de su altura [0..1]. Sólo da el ritmo de
    /// la composición; el dato de cada informe vive en su fila, no aquí.
    /// </summary>
    public IReadOnlyList<double> Bars => Thumbnail switch
    {
        "table" => [0.90, 0.90, 0.90, 0.90, 0.90],
        "bars" => [0.40, 0.75, 0.55, 0.95, 0.60],
        "card" => [0.70, 0.30, 0.80, 0.50, 0.90],
        _ => [0.60, 0.60, 0.60, 0.60, 0.60]
    };

    /// <summary>
    /// Qué hoja del libro pide este informe de asistencias; null si no es de ese libro.
    /// </summary>
    public AttendanceReportKind? AttendanceKind => Key switch
    {
        "planilla" => AttendanceReportKind.Payroll,
        "diaria" => AttendanceReportKind.Daily,
        "tardanzas" => AttendanceReportKind.Lateness,
        "extras" => AttendanceReportKind.Overtime,
        "ausencias" => AttendanceReportKind.Absences,
        _ => null
    };

    /// <summary>
    /// Qué hoja del libro pide este informe de inconsistencias (no trae marcas); null si
    /// no es de ese libro.
    /// </summary>
    public InconsistencyReportKind? InconsistencyKind => Key switch
    {
        "tarjeta" => InconsistencyReportKind.TimeCard,
        "totales" => InconsistencyReportKind.Totals,
        "detalle" => InconsistencyReportKind.Detail,
        _ => null
    };

    // Las familias son: Marcas (pestaña 1) / Asistencias (pestaña 2) / Inconsistencias (pestaña 3).
    public static IReadOnlyList<ReportCard> All { get; } =
    [
        new("primero-ultimo", "Primero y Último", "Primera y última marca de cada empleado por día, con totales.", "marcas", 1, "table"),
        new("planilla", "Resumen para planilla", "Ordinarias, nocturnas, extras, tardanzas y faltas por empleado.", "excel", 2, "bars"),
        new("diaria", "Asistencia diaria detallada", "Entrada, salida, tardanza y horas de cada día.", "calendar", 2, "table"),
        new("tardanzas", "Llegadas tarde", "Quién llegó tarde, cuándo y cuántos minutos.", "clock", 2, "bars"),
        new("extras", "Horas extra", "Extras diurnas y nocturnas por empleado y día.", "plus", 2, "bars"),
        new("ausencias", "Ausencias", "Faltas y ausencias justificadas del periodo.", "userminus", 2, "table"),
        new("tarjeta", "Tarjeta de asistencias analizada", "La tarjeta del empleado con sus inconsistencias; doble clic para autorizar.", "horarios", 3, "card"),
        new("totales", "Total de inconsistencias", "Tardanzas, salidas antes, ausencias y sobretiempos por empleado.", "reportes", 3, "bars"),
        new("detalle", "Detalle de inconsistencias", "Cada inconsistencia con su fecha, tiempo y autorización.", "file", 3, "table"),
    ];
}
