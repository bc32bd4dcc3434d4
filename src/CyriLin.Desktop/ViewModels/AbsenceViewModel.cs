using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data.Schedules;
using System;
using System.Collections.Generic;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Fila de ausencia con textos legibles para la tabla.</summary>
public sealed record AbsenceRow(int Id, string EmployeeId, string Employee,
    AbsenceType Type, DateOnly From, DateOnly To, string? Notes)
{
    /// <summary>Idioma vigente al crear la fila.</summary>
    public string Lang { get; init; } = L.Language;

    /// <summary>
    /// Computed on every read, so it follows the current language, unlike Lang, which is captured
    /// once.
    /// </summary>
    public string TypeText => AbsenceTexts.Name(Type);
    public string FromText => From.ToString("yyyy-MM-dd");
    public string ToText => To.ToString("yyyy-MM-dd");
    /// <summary>
    /// Counts both ends: the same day gives 1, and the 3rd to the 5th gives 3.
    /// </summary>
    public int Days => To.DayNumber - From.DayNumber + 1;

    /// <summary>Indica si la ausencia es remunerada.</summary>
    public string Paid => Type == AbsenceType.UnpaidLeave ? L.T("No") : L.T("Sí");
}

/// <summary>Opción de tipo de ausencia con su texto localizado.</summary>
public sealed record AbsenceTypeOption(AbsenceType Type)
{
    public static readonly IReadOnlyList<AbsenceTypeOption> All =
        [new(AbsenceType.SickLeave), new(AbsenceType.Vacation), new(AbsenceType.PaidLeave), new(AbsenceType.UnpaidLeave)];

    /// <summary>
    /// The name is resolved on each call, so the shared list follows language changes.
    /// </summary>
    public override string ToString() => AbsenceTexts.Name(Type);
}
