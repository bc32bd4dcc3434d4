using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using Avalonia.Media;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Celda de día para la mini-"vista de semana" dentro de la tarjeta de un
/// horario de trabajo. Campos (vs. propiedades computadas) para que el
/// <c>ItemsRepeater</c> no recrea todas las celdas en cada cambio.
/// </summary>
public sealed record WeekDayCell(string Day, bool Works, string Hours)
{
    /// <summary>
    /// Always seven cells, Monday first, whatever the culture's first weekday. The label is the
    /// uppercased first letter of the UI culture's abbreviated day name. Rest days get empty hours.
    /// The escaped colon keeps "07:05" regardless of the culture's time separator.
    /// </summary>
    public static IReadOnlyList<WeekDayCell> Of(ShiftTemplate s) =>
        new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
                DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }
        .Select(d => new WeekDayCell(
            System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat
                .GetAbbreviatedDayName(d).Substring(0, 1).ToUpperInvariant(),
            s.Days.Includes(d),
            s.Days.Includes(d) ? $"{s.Start:HH\\:mm}" : ""))
        .ToList();
}
