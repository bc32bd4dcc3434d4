namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Atajos de fecha que llenan el periodo del informe con un clic, en vez de pedir
/// "desde" y "hasta" cada vez. Son fijos y obvios, no un modelo abierto de fechas.
/// </summary>
public static class QuickRanges
{
    public static (DateTime Desde, DateTime Hasta) Of(string key, DateTime today)
    {
        var d = today.Date;
        // Weeks start on Monday: (DayOfWeek + 6) % 7 gives Monday 0 and Sunday 6, so a Wednesday
        // steps back 2 days.
        return key switch
        {
            "ayer" => (d.AddDays(-1), d.AddDays(-1)),
            "semana" => (d.AddDays(-(((int)d.DayOfWeek + 6) % 7)), d),
            "mes" => (new DateTime(d.Year, d.Month, 1), d),
            _ => (d, d)
        };
    }
}
