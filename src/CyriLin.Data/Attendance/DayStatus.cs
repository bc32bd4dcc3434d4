/*
 * Defines the statuses a single attendance day can take, worked or not.
 */
namespace CyriLin.Data.Attendance;

public enum DayStatus
{
    Worked,
    Absent,
    Excused,
    Holiday,
    HolidayWorked,
    Rest,
    RestWorked,
    NoSchedule,
    WorkedNoSchedule,
    Pending,
}
