/*
 * Defines the report period choices: week, fortnight, month or custom.
 */
namespace CyriLin.Data.Reports;

public enum ReportPeriod
{
    Week,
    Fortnight,
    Month,
    Custom,
}
