/*
 * Holds the chosen option for one numbered position and notifies its owner through a callback
 * whenever that choice changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

public partial class SlotEditor : ObservableObject
{
    private readonly Action _changed;
    public SlotEditor(int position, System.Collections.Generic.IReadOnlyList<IdOption> options, Action changed)
    {
        // Starts on the first option, or null if the list is empty; setting the field directly
        // skips the change callback.
        _changed = changed; Position = position; Options = options; _shift = options.FirstOrDefault();
    }
    public int Position { get; set; }
    public string Label => L.F("Posición {0}", Position);
    public System.Collections.Generic.IReadOnlyList<IdOption> Options { get; }
    [ObservableProperty] private IdOption? _shift;
    /// <summary>
    /// Runs only when the generated Shift setter gets a new value.
    /// </summary>
    partial void OnShiftChanged(IdOption? value) => _changed();
}
