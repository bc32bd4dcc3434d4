/*
 * Holds display rows for the rotation grid and the fixed unit choices, with their text localized
 * through L.
 */
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

public sealed record RotationRow(
    int Id,
    string Name,
    string Unit,
    int Length,
    string Start,
    bool IsActive)
{
    /// <summary>
    /// This captures the language at creation, and it takes part in record equality.
    /// </summary>
    public string Lang { get; init; } = L.Language;
    public string Active => L.T(IsActive ? "Sí" : "No");
}

/// <summary>The two units a rotation can be measured in.</summary>
public sealed record UnitOption(RotationUnit Unit, string Name)
{
    public static readonly IReadOnlyList<UnitOption> All =
    [
        new(RotationUnit.Weeks, "Semanas"),
        new(RotationUnit.Days, "Días"),
    ];

    /// <summary>
    /// A picker displays the localized unit name.
    /// </summary>
    public override string ToString() => L.T(Name);
}
