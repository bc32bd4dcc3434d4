/*
 * Defines two immutable records: basic employee data, and one employee's computed result for a
 * single day. The daily record stores times, status and minute counts as they are set at creation.
 * Its derived properties are computed on each read from those stored values, so they cannot drift
 * from them.
 */
using CyriLin.Core.Entities;

namespace CyriLin.Data.Attendance;

/// <summary>Datos básicos de un empleado para el reporteador.</summary>
public sealed record EmployeeInfo(
    string   EmployeeId,
    string   Name,
    int?     DepartmentId,
    string?  Department);

/// <summary>
/// Resultado del cálculo de una jornada (en minutos).
/// </summary>
public sealed record DailyAttendance
{
    /// <summary>
    /// Marked required, so any object initializer must set EmployeeId and Date; the other members
    /// fall back to 0, null, false or their declared defaults.
    /// </summary>
    public required string    EmployeeId         { get; init; }
    public           string   Name               { get; init; } = "";
    public           string?  Department         { get; init; }
    public required DateOnly  Date               { get; init; }
    public           DayStatus Status            { get; init; }
    public           string?  ShiftName          { get; init; }
    public           string?  ShiftCode          { get; init; }
    /// <summary>
    /// Nullable, but it defaults to an empty string, so it is null only when set to null
    /// explicitly.
    /// </summary>
    public           string?  Agenda             { get; init; } = "";
    public           int      ExpectedMinutes    { get; init; }
    public           int      BreakAllowanceMinutes { get; init; }
    public           DateTime? ScheduledStart    { get; init; }   // inicio/fin previstos del turno (check-out antes = salida anticipada)
    public           DateTime? ScheduledEnd      { get; init; }

    public DateTime? In                          { get; init; }   // primer / último marcaje
    public DateTime? Out                         { get; init; }
    /// <summary>
    /// Defaults to a shared empty array, so readers get an empty list rather than null when no
    /// punches are supplied.
    /// </summary>
    public IReadOnlyList<DateTime> Punches       { get; init; } = Array.Empty<DateTime>();

    public int LateMinutes                       { get; init; }
    public int EarlyLeaveMinutes                 { get; init; }
    public int WorkedMinutes                     { get; init; }
    public int RegularMinutes                    { get; init; }
    public int NightMinutes                      { get; init; }
    /// <summary>
    /// The day and night overtime counts are summed into OvertimeMinutes, for example 30 + 15 = 45.
    /// </summary>
    public int OvertimeDayMinutes                { get; init; }
    public int OvertimeNightMinutes              { get; init; }
    public int HolidayMinutes                    { get; init; }
    public int RestDayMinutes                    { get; init; }

    public bool MissingPunch                     { get; init; }
    public string? HolidayName                   { get; init; }
    public AbsenceType? Absence                  { get; init; }
    public string Methods                        { get; init; } = "";

    // Derivados.
    public int  OvertimeMinutes => OvertimeDayMinutes + OvertimeNightMinutes;
    /// <summary>
    /// Only a positive count counts as late; zero or a negative value gives false.
    /// </summary>
    public bool IsLate          => LateMinutes > 0;
    /// <summary>
    /// Reads only Status; whether Absence is set does not affect the result.
    /// </summary>
    public bool IsAbsent        => Status == DayStatus.Absent;
}
