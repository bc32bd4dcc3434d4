namespace CyriLin.Data.Reports;

/// <summary>
/// Values follow declaration order; TimeCard is zero and thus the default.
/// </summary>
public enum InconsistencyReportKind
{
    TimeCard,    // Tarjeta de tiempos
    Totals,      // Totales
    Detail,      // Detalle de marcajes inconsistentes
}
