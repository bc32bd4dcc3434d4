using CyriLin.Core.Localization;

namespace CyriLin.Data.Schedules;

using CyriLin.Core.Entities;

public static class ScheduleRules
{
    /// <summary>
    /// Un turno tiene que ser una jornada posible: nombre, hora de entrada,
    /// hora de salida, tolerancias, horas extra, almuerzo y días de la
    /// semana. Devuelve el primer error, o null si el turno es válido.
    /// </summary>
    public static string? Validate(ShiftTemplate s) {
        if (string.IsNullOrWhiteSpace(s.Name))
            return L.T("Escriba el nombre del turno.");
        // Rejected even with CrossesMidnight set, so no zero-length or 24-hour shift passes.
        if (s.Start == s.End)
            return L.T("La entrada y la salida no pueden ser a la misma hora.");
        // The flag and the order of the two times must agree both ways.
        if (!s.CrossesMidnight && s.End < s.Start)
            return L.T("La salida es antes que la entrada: marque \"Cruza medianoche\" si el turno termina al día siguiente.");
        if (s.CrossesMidnight && s.End > s.Start)
            return L.T("Con \"Cruza medianoche\" la salida debe ser más temprano que la entrada (al día siguiente).");
        if (s.LateToleranceMinutes is < 0 or > 240
            || s.EarlyLeaveToleranceMinutes is < 0 or > 240)
            return L.T("Las tolerancias deben estar entre 0 y 240 minutos.");
        if (s.OvertimeAfterMinutes is < 0 or > 600)
            return L.T("Las horas extra deben empezar entre 0 y 600 minutos después de la salida.");
        // For any mode but None: 60 minutes in an 8-hour shift passes, 0 or 480 fails.
        if (s.BreakMode != BreakMode.None &&
            (s.BreakMinutes <= 0 || TimeSpan.FromMinutes(s.BreakMinutes) >= s.Span))
            return L.T("El almuerzo debe durar más de 0 minutos y menos que el turno.");
        // Days of zero has no weekday, so the shift could never apply.
        if (s.Days == 0)
            return L.T("Elija al menos un día de la semana.");
        return null;
    }

    public static string? Validate(ShiftRotation r) {
        if (string.IsNullOrWhiteSpace(r.Name))
            return L.T("Escriba el nombre de la rotación.");
        if (r.Slots.Count is < 2 or > 56)
            return L.T("El ciclo debe tener entre 2 y 56 posiciones.");
        // A cycle made only of rest positions is rejected.
        if (r.Slots.All(s => s.ShiftTemplateId == null))
            return L.T("El ciclo necesita al menos un turno (no todo descanso).");
        return null;
    }

    public static string? Validate(ScheduleAssignment a) {
        // Exactly one target: both set or both empty is rejected.
        if ((a.EmployeeId == null) == (a.DepartmentId == null))
            return L.T("Elija un empleado o un departamento.");
        if ((a.ShiftTemplateId == null) == (a.RotationId == null))
            return L.T("Elija un turno fijo o una rotación.");
        // No "To" means open-ended; To equal to From is a single day.
        if (a.To is DateOnly t && t < a.From)
            return L.T("La fecha \"Hasta\" no puede ser anterior a \"Desde\".");
        return null;
    }
}
