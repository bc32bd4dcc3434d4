namespace CyriLin.Data.Schedules;

/// <summary>
/// Where the schedule that applies to an employee comes from.
/// </summary>
public enum ScheduleSource
{
    /// <summary>No schedule.</summary>
    None,
    /// <summary>The employee's own assigned schedule.</summary>
    Employee,
    /// <summary>The schedule assigned to the employee's department.</summary>
    Department,
}
