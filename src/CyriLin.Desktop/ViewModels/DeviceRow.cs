using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

// Fila de la lista de dispositivos: nombre, IP, puerto, ubicación, modelo, serie,
// última sincronización y estado activo.
public sealed record DeviceRow(
    int Id,
    string Name,
    string Vendor,
    string Host,
    int Port,
    string Location,
    string Model,
    string Serial,
    bool IsActive,
    DateTime? LastSyncUtc)
{
    /// <summary>
    /// Set when the row is built and part of record equality, so rows built under different
    /// languages compare unequal.
    /// </summary>
    public string Lang { get; init; } = L.Language;

    public string LastSync => LastSyncUtc is { } u ? u.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : L.T("Nunca");
    public string Active => IsActive ? L.T("Sí") : L.T("No");
}
