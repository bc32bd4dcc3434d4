/*
 * Produces a year's El Salvador public holidays, with the Holy Week days placed relative to Easter
 * Sunday, and stores those whose dates the database lacks. AddYearAsync reads the year's stored
 * dates, filters the generated list against them and saves the rest in one call, so running it
 * again for a year that already succeeded adds nothing.
 */
namespace CyriLin.Data.Schedules;

using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;

public static class ElSalvadorHolidays
{
    /// <summary>Los feriados de El Salvador de un año, con sus días reales.</summary>
    public static IReadOnlyList<Holiday> For(int year) {
        // Easter Sunday anchors the movable days: Thursday, Friday and Saturday fall three, two
        // and one days before it.
        var patron = EasterSunday(year);
        static Holiday H(DateOnly d, string name) => new() { Date = d, Name = name };
        return new[] {
            H(new DateOnly(year, 1, 1),  "Año Nuevo"),
            H(patron.AddDays(-3),        "Jueves Santo"),
            H(patron.AddDays(-2),        "Viernes Santo"),
            H(patron.AddDays(-1),        "Sábado Santo"),
            H(new DateOnly(year, 5, 1),  "Día del Trabajo"),
            H(new DateOnly(year, 5, 10), "Día de la Madre"),
            H(new DateOnly(year, 6, 17), "Día del Padre"),
            H(new DateOnly(year, 8, 6),  "Fiesta del Divino Salvador del Mundo"),
            H(new DateOnly(year, 9, 15), "Día de la Independencia"),
            H(new DateOnly(year, 11, 2), "Día de los Difuntos"),
            H(new DateOnly(year, 12, 25), "Navidad"),
        };
    }

    /// <summary>Domingo de Pascua por el algoritmo gregoriano anónimo.</summary>
    public static DateOnly EasterSunday(int year) {
        var a = year % 19;
        var b = year / 100;
        var c = year % 100;
        var d = b / 4;
        var e = b % 4;
        var f = (b + 8) / 25;
        var g = (b - f + 1) / 3;
        var h = (19 * a + b - d - g + 15) % 30;
        var i = c / 4;
        var k = c % 4;
        var l = (32 + 2 * e + 2 * i - h - k) % 7;
        var m = (a + 11 * h + 22 * l) / 451;
        // Month and day come from one sum: a sum of 123 gives month 3 and day 123 % 31 + 1 = 31,
        // while 125 gives month 4 and day 2.
        var month = (h + l - 7 * m + 114) / 31;
        var day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(year, month, day);
    }

    /// <summary>
    /// Siembra los feriados salvadoreños de un año, una sola vez: los que
    /// no existan.
    /// </summary>
    public static async Task<int> AddYearAsync(
        CyriLinDbContext db, int year, CancellationToken ct = default) {
        var from = new DateOnly(year, 1, 1);
        var to = new DateOnly(year, 12, 31);
        // Only dates are compared, so a stored holiday with any name on a generated date keeps
        // that generated entry out.
        var existing = (await db.Holidays
                                  .Where(h => h.Date >= from && h.Date <= to)
                                  .Select(h => h.Date).ToListAsync(ct))
                       .ToHashSet();
        var add = For(year).Where(h => !existing.Contains(h.Date)).ToList();
        db.Holidays.AddRange(add);
        await db.SaveChangesAsync(ct);
        return add.Count;
    }
}
