/*
 * Holds a site row whose columns are all preformatted text, and a checkable id–name pair that
 * notifies bindings when it is checked.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyriLin.Desktop.ViewModels;

public sealed record SiteRow(int Id, string Name, string Coordinates, string Radius, string Assigned, string Active);

public partial class CheckOption(int id, string name) : ObservableObject
{
    public int Id { get; } = id;
    public string Name { get; } = name;

    [ObservableProperty]
    private bool isChecked;
}
