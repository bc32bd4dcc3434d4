/*
 * Defines the styles a report row can carry, including subtotal and total.
 */
namespace CyriLin.Data.Reports;

public enum RowStyle
{
    Normal,
    Warning,
    Error,
    Subtotal,
    Total,
}
