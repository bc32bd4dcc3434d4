namespace CyriLin.Core.Entities;

/// <summary>
/// Días en los que comprobar el turno, como <b>máscara</b> (un bit por día de
/// la semana, de lunes a domingo).
/// </summary>
[Flags]
public enum WorkDays
{
    None = 0,
    /// <summary>
    /// Monday is bit 0, unlike DayOfWeek where Sunday is 0, so map by name rather than shifting by
    /// DayOfWeek.
    /// </summary>
    Monday = 1 << 0,
    Tuesday = 1 << 1,
    Wednesday = 1 << 2,
    Thursday = 1 << 3,
    Friday = 1 << 4,
    Saturday = 1 << 5,
    Sunday = 1 << 6,
    MondayToFriday = Monday | Tuesday | Wednesday | Thursday | Friday,
    MondayToSaturday = MondayToFriday | Saturday,
    All = MondayToFriday | Saturday | Sunday,
}

public static class WorkDaysExtensions
{
    /// <summary>Whether the mask holds the day; the bit is found by name (see <see cref="WorkDays"/>).</summary>
    public static bool Includes(this WorkDays days, DayOfWeek day) =>
        days.HasFlag(Enum.Parse<WorkDays>(day.ToString()));
}
