using System;
using System.Collections.Generic;

namespace CyriLin.Data.Reports;

/// <summary>Un valor para graficar en el Inicio: una etiqueta y el número o el porcentaje.</summary>
public sealed record ChartPoint(string Label, double Value);

/// <summary>La jornada de un área: cuántos llegaron de los que debían y cuánto es en porcentaje (0 a 100).</summary>
public sealed record DepartmentAttendance(string Name, int Present, int Expected)
{
    /// <summary>
    /// Zero expected gives 0 instead of dividing by zero. For example, 7 of 9 is 77.8, which rounds
    /// to 78. Present above Expected gives more than 100.
    /// </summary>
    public double Percent => Expected == 0 ? 0 : Math.Round(100.0 * Present / Expected);
    public string Text => $"{Present} / {Expected}";
}

public sealed record TodayChartsResult(
    IReadOnlyList<ChartPoint> Arrivals,
    string ShiftStartLabel,
    int OnTime, int Late, int Absent, int Excused, int NotYet,
    IReadOnlyList<DepartmentAttendance> Departments,
    IReadOnlyList<ChartPoint> Trend);
