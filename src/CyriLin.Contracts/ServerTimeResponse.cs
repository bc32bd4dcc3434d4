namespace CyriLin.Contracts;

/// <summary>Hora del servidor: local de la empresa, UTC y la zona horaria en que se expresa.</summary>
public sealed record ServerTimeResponse(DateTime Now, DateTime UtcNow, string TimeZone);
