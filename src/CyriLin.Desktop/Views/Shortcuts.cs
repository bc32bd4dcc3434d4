using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using System;
using System.Linq;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Atajos de teclado para los catálogos grandes (empleados, logs, usuarios…): Ctrl+F
/// busca, F5 refresca, Ctrl+P previsualiza.
/// </summary>
public static class Shortcuts
{
    /// <summary>
    /// None comes first, so default(Action) means no shortcut.
    /// </summary>
    public enum Action { None, Refresh, Search, Preview }

    /// <summary>A qué acción corresponde una combinación; None si no es de ninguna.</summary>
    public static Action ActionFor(Key key, KeyModifiers mods)
    {
        bool ctrl = mods.HasFlag(KeyModifiers.Control);
        // Shift is treated like Alt, so with either held, even Ctrl+Shift+F or Shift+F5, the
        // result is None.
        bool alt = mods.HasFlag(KeyModifiers.Alt) || mods.HasFlag(KeyModifiers.Shift);
        if (alt) { return Action.None; } // con Alt o Shift no hay atajo
        // F5 refreshes only without Ctrl, so Ctrl+F5 gives None, as do F or P pressed without
        // Ctrl.
        return key switch
        {
            Key.F when ctrl => Action.Search,
            Key.P when ctrl => Action.Preview,
            Key.F5 when !ctrl => Action.Refresh,
            _ => Action.None,
        };
    }

    /// <summary>
    /// El primer descendiente de <paramref name="root"/> visible, habilitado y que cumpla
    /// <paramref name="predicate"/>, en el orden del árbol visual.
    /// </summary>
    public static T? FirstVisible<T>(Visual root, Func<T, bool>? predicate = null) where T : Control
        => root.GetVisualDescendants()
               .OfType<T>()
               .FirstOrDefault(c => c.IsEffectivelyVisible
                                    && c.IsEffectivelyEnabled
                                    && (predicate is null || predicate(c)));
}
