/*
 * Presents one schedule assignment in a grid, turning its flags and dates into localized labels
 * and yyyy-MM-dd text, and checks whether a given day falls inside its range.
 */
using CyriLin.Core.Localization;
using System;

namespace CyriLin.Desktop.ViewModels;

/// <summary>A row in the assignment grid (a <c>ScheduleAssignment</c>).</summary>
public sealed record AssignmentRow(int Id, bool IsEmployee, string Target,
    bool IsRotation, string Schedule, DateOnly From, DateOnly? To, string? Notes)
{
    /// <summary>
    /// Takes the language at construction, so rows built before a language change keep the earlier
    /// value.
    /// </summary>
    public string Lang { get; init; } = L.Language;
    public string TargetKind => IsEmployee ? L.T("Empleado") : L.T("Departamento");
    public string ScheduleKind => IsRotation ? L.T("Rotación") : L.T("Turno fijo");
    public string FromText => From.ToString("yyyy-MM-dd");
    public string ToText => To?.ToString("yyyy-MM-dd") ?? L.T("Sin fin");
    /// <summary>
    /// Both ends are inclusive, and a null To means the assignment has no end.
    /// </summary>
    public bool IsCurrent(DateOnly today) => today >= From && (To is null || today <= To.Value);
}
