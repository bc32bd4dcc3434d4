using CommunityToolkit.Mvvm.ComponentModel;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;
using CyriLin.Enrollment.Import;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Vista previa del Excel de empleados antes de guardar: resumen (cuántos
/// nuevos, cuántos se actualizan, cuántos con error) y la lista fila por fila.
/// Si hay una sola fila con error, el lote no se puede guardar.
/// </summary>
public sealed class ImportPreviewViewModel : ObservableObject
{
    public ImportPreviewViewModel(string fileName,
        IReadOnlyList<ImportRow> rows,
        IEnumerable<(int id, string name, string host, int port)> devices)
    {
        FileName = fileName;
        Rows     = rows;
        // Each choice gets OnDeviceChanged, so ticking any clock refreshes SaveText.
        Devices  = devices.Select(d => new DeviceChoice(d.id, d.name, d.host, d.port, OnDeviceChanged)).ToList();
    }

    public string FileName { get; }
    public IReadOnlyList<ImportRow> Rows { get; }
    /// <summary>Relojes de la base, todos marcados al inicio, para elegir a
    /// cuáles mandar lo importado al mismo tiempo.</summary>
    public IReadOnlyList<DeviceChoice> Devices { get; }

    public int NewCount => Rows.Count(r => r.Action == ImportAction.New);
    public int UpdateCount => Rows.Count(r => r.Action == ImportAction.Update);
    public int ErrorCount => Rows.Count(r => r.Action == ImportAction.Error);
    /// <summary>Filas sin error que quedarían con privilegio de
    /// Administrador.</summary>
    public int AdminCount => Rows.Count(r => r.Action != ImportAction.Error
        && r.Privilege == UserPrivilege.Admin);

    public string Title => L.F("Importar empleados — {0}", Path.GetFileName(FileName));
    public string Summary => L.F(
        "{0} fila(s): {1} nueva(s), {2} a actualizar, {3} con error.",
        Rows.Count, NewCount, UpdateCount, ErrorCount);
    public bool HasErrors => ErrorCount > 0;
    /// <summary>El guardado solo se ofrece cuando todo está bien: con una fila
    /// en error el lote completo se bloquea.</summary>
    public bool IsValid => !HasErrors && Rows.Count > 0;
    public string ErrorText => L.F(
        "Corrija {0} fila(s) en el Excel y vuelva a cargarlo. No se guardó nada (las filas con error están en rojo, con el motivo en Detalle).",
        ErrorCount);
    public string OkText => L.T("Validación correcta: todas las filas se pueden guardar.");
    public bool HasAdmins => AdminCount > 0;
    public string AdminWarning => L.F(
        "Atención: {0} fila(s) con privilegio Administrador. En el reloj, los administradores pueden entrar al menú y borrar datos.",
        AdminCount);

    public bool HasDevices => Devices.Count > 0;
    /// <summary>Los IDs de reloj marcados — vacío si no se marcó ninguno (o
    /// no hay relojes en la base), y entonces solo se guarda en la app.</summary>
    public IReadOnlyList<int> SelectedDeviceIds => Devices.Where(d => d.IsSelected).Select(d => d.Id).ToList();
    public IReadOnlyList<string> SelectedDeviceNames => Devices.Where(d => d.IsSelected).Select(d => d.Name).ToList();
    /// <summary>
    /// For example, with 2 of 3 clocks marked it reads "Guardar y enviar a 2 reloj(es)".
    /// </summary>
    public string SaveText => SelectedDeviceIds.Count == 0
        ? L.T("Solo guardar en la app")
        : L.F("Guardar y enviar a {0} reloj(es)", SelectedDeviceIds.Count);

    public void SelectAll(bool value)
    {
        // Each change fires its device's callback, so SaveText is raised once per clock.
        foreach (var d in Devices) d.IsSelected = value;
    }

    /// <summary>Comprueba en línea todos los relojes en paralelo (cada uno se
    /// resuelve en hasta 2 s) y actualiza el estado de cada uno.</summary>
    public Task CheckDevicesAsync() => Task.WhenAll(Devices.Select(d => d.CheckAsync()));

    void OnDeviceChanged() => OnPropertyChanged(nameof(SaveText));
}

/// <summary>Lo que eligió el usuario en la vista previa; cerrar sin elegir equivale a Cancel.</summary>
public enum ImportChoice { Cancel, Reload, Save }
