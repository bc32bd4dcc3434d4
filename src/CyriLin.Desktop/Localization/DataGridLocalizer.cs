using Avalonia.Controls;
using Avalonia.VisualTree;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.Localization;

/// <summary>
/// Traduce los encabezados de las tablas de una vista: las claves se dan en el orden de las
/// columnas, y cada tabla de la vista cuyos encabezados son esas claves recibe sus textos al
/// aparecer y de nuevo en cada cambio de idioma.
/// </summary>
public sealed class DataGridLocalizer
{
    private readonly List<string> _keys = new();

    /// <summary>Agrega la clave de la siguiente columna.</summary>
    public DataGridLocalizer Column(string key)
    {
        _keys.Add(key);
        return this;
    }

    public void Attach(Control view)
    {
        // Las tablas se reconocen una vez, por sus encabezados en español; luego se siguen traduciendo.
        var grids = new List<DataGrid>();
        void Apply()
        {
            foreach (var grid in view.GetVisualDescendants().OfType<DataGrid>())
            {
                if (!grids.Contains(grid) && grid.Columns.Count == _keys.Count
                    && _keys.Select((k, i) => Equals(grid.Columns[i].Header, k)).All(same => same))
                    grids.Add(grid);
            }
            foreach (var grid in grids)
                for (var i = 0; i < _keys.Count; i++)
                    grid.Columns[i].Header = L.T(_keys[i]);
        }

        void Later() => Avalonia.Threading.Dispatcher.UIThread.Post(Apply, Avalonia.Threading.DispatcherPriority.Background);
        void OnLanguage() => Later();

        view.Loaded += (_, _) => Apply();
        // Las tablas de una pestaña se crean al elegirla: se traducen en cuanto aparecen.
        view.AddHandler(Avalonia.Controls.Primitives.SelectingItemsControl.SelectionChangedEvent, (_, _) => Later());
        view.AttachedToVisualTree += (_, _) => L.Changed += OnLanguage;
        view.DetachedFromVisualTree += (_, _) => L.Changed -= OnLanguage;
    }
}
