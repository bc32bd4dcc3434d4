namespace CyriLin.Core.Entities;

/// <summary>Ajustes del marcaje desde la app (una sola fila, Id 1).</summary>
public class MobileSettings
{
    public int Id { get; set; }
    public bool PhotoRequired { get; set; }
    public GeofenceMode GeofenceMode { get; set; } = GeofenceMode.Flag;
    /// <summary>Precisión máxima aceptada del GPS; 0 = sin límite.</summary>
    public double MaxAccuracyMeters { get; set; } = 100;
    /// <summary>Horas que puede tener un marcaje hecho sin conexión.</summary>
    public int OfflineHours { get; set; } = 72;
}
