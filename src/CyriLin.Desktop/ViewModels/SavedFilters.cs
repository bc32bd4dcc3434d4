using System.Text.Json;

namespace CyriLin.Desktop.ViewModels;

// Vistas de filtro con nombre: conjuntos de valores (fechas, roles, estados…) guardados en la
// configuración, aparte por página.
public static class SavedFilters
{
    private static string Key(string page) => "filtros." + page;

    /// <summary>
    /// Maps view name to its field values; an absent or unreadable setting gives an empty map.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> Load(string page)
    {
        try
        {
            var json = SkinService.ReadSetting(Key(page));
            return string.IsNullOrEmpty(json)
                ? new Dictionary<string, Dictionary<string, string>>()
                : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json) ?? new();
        }
        catch
        {
            // Una vista dañada no debe impedir abrir la pantalla.
            return new Dictionary<string, Dictionary<string, string>>();
        }
    }

    public static void Save(string page, string name, Dictionary<string, string> values)
    {
        // The whole page map is rewritten, so an unreadable stored setting is replaced by a map
        // holding only this view.
        var all = Load(page);
        // Trimmed, so names that differ only in outer spaces share one entry, and an existing view
        // is overwritten.
        all[name.Trim()] = values;
        SkinService.WriteSetting(Key(page), JsonSerializer.Serialize(all));
    }

    public static void Delete(string page, string name)
    {
        var all = Load(page);
        // Written back only when the name existed.
        if (all.Remove(name)) SkinService.WriteSetting(Key(page), JsonSerializer.Serialize(all));
    }
}
