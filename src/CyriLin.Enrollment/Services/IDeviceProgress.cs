namespace CyriLin.Enrollment.Services;

/// <summary>
/// Reporte neutro del avance del orquestador multi-dispositivo — el caller lo muestra en su pantalla/log
/// sin que el módulo sepa nada de UI.
/// </summary>
public interface IDeviceProgress
{
    /// <summary>
    /// index and total let the caller show progress, for example "device 2 of 5".
    /// </summary>
    void Starting(string deviceName, int index, int total);
    void Finished(DeviceResult result);
}
