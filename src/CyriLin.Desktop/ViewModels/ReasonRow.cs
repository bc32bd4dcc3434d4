/*
 * Immutable row of reason data, compared by value as a record.
 */
namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Paid, Applies and Active hold text rather than booleans.
/// </summary>
public sealed record ReasonRow(int Id, string Code, string Name,
    string Paid, string Applies, string Active);
