namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Arma el menú lateral por secciones y aplica el estado plegado/desplegado de cada una.
/// </summary>
public static class NavSections
{
    /// <summary>Del listado plano de páginas arma el menú jerárquico: insertar una fila
    /// <see cref="NavigationItem.Header"/> cada vez que cambia la sección, conservando el orden.</summary>
    public static IReadOnlyList<NavigationItem> Build(IEnumerable<NavigationItem> pages)
    {
        var result = new List<NavigationItem>();
        string? current = null;
        foreach (var p in pages)
        {
            // Pages without a section get no header. Grouping is only by consecutive pages, so a
            // section that reappears later gets a second header.
            if (p.Section.Length > 0 && p.Section != current) result.Add(NavigationItem.Header(p.Section));
            current = p.Section;
            result.Add(p);
        }
        return result;
    }

    /// <summary>Aplica a cada ítem su rol y el estado plegado/desplegado de su sección: las filas
    /// de una sección plegada quedan con <see cref="NavigationItem.RowScale"/> 0. Estando el menú
    /// colapsado, el acordeón se ignora y todas las filas quedan visibles.</summary>
    public static void Apply(IEnumerable<NavigationItem> items, ISet<string> collapsed, bool menuOpen, NavigationItem? selected)
    {
        foreach (var item in items)
        {
            // With the menu closed, folded is always false, so every row is shown and every header is
            // expanded.
            bool folded = menuOpen && collapsed.Contains(item.Section);
            item.IsMenuOpen = menuOpen;
            // A header is highlighted only while it is folded and the selected page belongs to its
            // section.
            if (item.IsHeader) { item.IsExpanded = !folded; item.IsActiveCollapsed = folded && selected?.Section == item.Section; }
            else item.RowScale = folded ? 0 : 1;
        }
    }

    /// <summary>
    /// Sorting makes the same set always give the same string.
    /// </summary>
    public static string Serialize(IEnumerable<string> collapsed) => string.Join("|", collapsed.Order());
    public static HashSet<string> Parse(string? text)
    {
        var set = new HashSet<string>();
        // Null gives an empty set. Blank parts are dropped and duplicates collapse.
        foreach (var s in (text ?? "").Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)) set.Add(s);
        return set;
    }
}
