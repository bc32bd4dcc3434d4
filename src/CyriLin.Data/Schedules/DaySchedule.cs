using CyriLin.Core.Entities;

namespace CyriLin.Data.Schedules;

/// <summary>
/// Lo que se espera de una persona en un día: su turno de hoy (si trabaja
/// hoy y a qué hora) y dónde lo dictó — para el marcador y el informe.
/// </summary>
public sealed record DaySchedule(
    DateOnly Date,
    ScheduleSource Source,
    ScheduleAssignment? Assignment,
    ShiftTemplate? Shift)
{
    public bool HasSchedule => Source != ScheduleSource.None;
    public bool IsWorkDay => Shift != null;
    /// <summary>
    /// Rest means an assignment applies but gives no shift that day.
    /// </summary>
    public bool IsRestDay => HasSchedule && Shift == null;
    public DateTime? Start => Shift == null ? null : Date.ToDateTime(Shift.Start);
    /// <summary>
    /// Adding the span to the start lets a shift that crosses midnight end on the following date.
    /// </summary>
    public DateTime? End => Shift == null ? null : Date.ToDateTime(Shift.Start) + Shift.Span;
}
