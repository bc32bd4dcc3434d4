/*
 * A filter record with an optional employee string and department id, both defaulting to null.
 */
namespace CyriLin.Data.Attendance;

public sealed record AttendanceFilter(string? Employee = null, int? DepartmentId = null);
