using CommunityToolkit.Mvvm.ComponentModel;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Un dedo en la silueta: su nombre, si tiene huella y si es el que
/// se está viendo.</summary>
public sealed record FingerSlot(int Index, bool IsRegistered, bool IsSelected)
{
    public string Tip => IsRegistered
        ? L.F("{0} — registrada", FingerNames.Label(Index))
        : L.F("{0} — sin huella", FingerNames.Label(Index));
}

/// <summary>
/// Detalle de una plantilla guardada: los diez dedos con los registrados
/// marcados, y el tamaño, formato, fecha y origen de la plantilla.
/// </summary>
public sealed class FingerDialogViewModel : ObservableObject
{
    public FingerDialogViewModel(
        string userId, string name, TemplateRow row, IEnumerable<TemplateRow> all)
    {
        Title  = userId + " — " + name;
        IsFace = !row.IsFinger;
        // Only finger rows count. The HashSet collapses duplicate indices, so the summary counts
        // distinct fingers.
        var registered = all.Where(t => t.IsFinger).Select(t => t.Index).ToHashSet();
        // There are always ten slots, 0 to 9. A slot is selected only when the viewed row is a
        // finger with that index, so for face or palm no slot is selected.
        Fingers = Enumerable.Range(0, 10)
            .Select(i => new FingerSlot(i, registered.Contains(i), row.IsFinger && i == row.Index))
            .ToList();
        // Finger is checked first, then palm, and anything else is titled as face.
        Heading = row.IsFinger ? FingerNames.Label(row.Index)
                : row.IsPalm ? L.T("Palma registrada")
                : L.T("Rostro registrado");
        Size    = L.F("{0:N0} bytes", row.Bytes);
        Format  = row.Format;
        // Always seconds and a 24-hour clock, whatever the user's date settings.
        Updated = row.UpdatedLocal.ToString("yyyy-MM-dd HH:mm:ss");
        Source  = row.Source;
        // Palm is tested before face here, and the finger count is the fallback.
        Summary = row.IsPalm ? L.T("Plantilla de palma guardada en la base.")
                : row.IsFace ? L.T("Plantilla de rostro guardada en la base.")
                : L.F("{0} de 10 dedos con huella guardada.", registered.Count);
    }

    public string Title { get; }
    /// <summary>True si la plantilla no es de huella (rostro o palma).</summary>
    public bool IsFace { get; }
    public bool IsFinger => !IsFace;
    public IReadOnlyList<FingerSlot> Fingers { get; }
    public string Heading { get; }
    public string Size { get; }
    public string Format { get; }
    public string Updated { get; }
    public string Source { get; }
    public string Summary { get; }
}

/// <summary>
/// Nombre del dedo: 0 meñique izquierdo … 4 pulgar izquierdo, 5 pulgar
/// derecho … 9 meñique derecho. Cualquier otro índice es "Dedo n".
/// </summary>
public static class FingerNames
{
    /// <summary>
    /// Indices outside 0–9, negatives included, get the generic "Dedo n" text instead of failing.
    /// </summary>
    public static string Name(int index) => index switch
    {
        0 => L.T("Meñique izquierdo"),
        1 => L.T("Anular izquierdo"),
        2 => L.T("Medio izquierdo"),
        3 => L.T("Índice izquierdo"),
        4 => L.T("Pulgar izquierdo"),
        5 => L.T("Pulgar derecho"),
        6 => L.T("Índice derecho"),
        7 => L.T("Medio derecho"),
        8 => L.T("Anular derecho"),
        9 => L.T("Meñique derecho"),
        _ => L.F("Dedo {0}", index)
    };

    /// <summary>
    /// For example, Label(3) gives "Índice izquierdo (3)" and Label(12) gives "Dedo 12 (12)".
    /// </summary>
    public static string Label(int index) => $"{Name(index)} ({index})";

    /// <summary>
    /// Only 0–4 return true. Negative indices and indices of 10 or more are not left-hand.
    /// </summary>
    public static bool IsLeftHand(int index) => index >= 0 && index <= 4;
}

/// <summary>
/// Un reloj de la lista del diálogo de importación: se marca si recibe lo
/// importado. Comprueba si está en línea (una conexión TCP de hasta 2 s).
/// </summary>
public sealed partial class DeviceChoice : ObservableObject
{
    readonly System.Action changed;

    [ObservableProperty]
    bool _isSelected;
    [ObservableProperty]
    string _state;
    [ObservableProperty]
    bool? _online;

    public DeviceChoice(int id, string name, string host, int port, Action changed)
    {
        this.changed = changed;
        Id = id;
        Name = name;
        Host = host;
        Port = port;
        // Starts marked. Writing the field directly skips OnIsSelectedChanged, so the callback
        // isn't invoked during construction.
        _isSelected = true;
        _state = L.T("comprobando…");
    }

    public int Id { get; }
    public string Name { get; }
    public string Host { get; }
    public int Port { get; }
    public string Text => Name + " (" + Host + ")";

    public async Task CheckAsync()
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            // The token aborts the connect after 2 s. The cancellation ends up in the catch as
            // "sin respuesta".
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await tcp.ConnectAsync(Host, Port, cts.Token);
            Online = true;
            State  = L.T("en línea");
        }
        catch
        {
            Online = false;
            State  = L.T("sin respuesta");
        }
    }

    /// <summary>
    /// Tells the owning view model so its save button text follows the checkbox.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => changed();
}
