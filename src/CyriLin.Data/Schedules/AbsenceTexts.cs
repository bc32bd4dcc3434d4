/*
 * Maps each absence type to its localized display name; any value other than the first three falls
 * back to unpaid leave.
 */
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Schedules;

public static class AbsenceTexts
{
    public static string Name(AbsenceType t) => t switch {
        AbsenceType.Vacation => L.T("Vacaciones"),
        AbsenceType.SickLeave => L.T("Incapacidad"),
        AbsenceType.PaidLeave => L.T("Permiso con goce"),
        _ => L.T("Permiso sin goce"),
    };
}
