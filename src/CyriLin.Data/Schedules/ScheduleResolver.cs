using Microsoft.EntityFrameworkCore;

namespace CyriLin.Data.Schedules;

using CyriLin.Core.Entities;

/// <summary>
/// Answers day-by-day schedule questions from one in-memory snapshot of assignments, shifts and
/// rotations; later database changes need a new instance.
/// </summary>
public sealed class ScheduleResolver
{
    private readonly ILookup<string, ScheduleAssignment> _byEmployee;
    private readonly ILookup<int, ScheduleAssignment> _byDepartment;
    private readonly Dictionary<int, ShiftTemplate> _shifts;
    private readonly Dictionary<int, ShiftRotation> _rotations;

    public ScheduleResolver(
        IEnumerable<ScheduleAssignment> assignments,
        IEnumerable<ShiftTemplate> shifts,
        IEnumerable<ShiftRotation> rotations)
    {
        // Materialised once so both lookups read the same list. An assignment with neither an
        // employee nor a department ends up in neither lookup.
        var a = assignments.ToList();
        _byEmployee = a.Where(a => a.EmployeeId != null).ToLookup(a => a.EmployeeId!);
        _byDepartment = a.Where(a => a.DepartmentId != null)
                         .ToLookup(a => a.DepartmentId!.Value);
        // ToDictionary throws on a duplicate Id.
        _shifts = shifts.ToDictionary(s => s.Id);
        _rotations = rotations.ToDictionary(r => r.Id);
    }

    /// <summary>
    /// Carga del contexto la foto de todas las asignaciones y los catálogos.
    /// </summary>
    public static async Task<ScheduleResolver> LoadAsync(
        CyriLinDbContext db,
        CancellationToken ct = default) {
        var assignments = await db.ScheduleAssignments.AsNoTracking().ToListAsync(ct);
        var shifts = await db.ShiftTemplates.AsNoTracking().ToListAsync(ct);
        var rotations = await db.ShiftRotations.AsNoTracking()
                                        .Include(r => r.Slots).ToListAsync(ct);
        return new ScheduleResolver(assignments, shifts, rotations);
    }

    /// <summary>
    /// Busca el horario de una persona en un día con los datos cargados una
    /// vez: sin volver al servidor por cada consulta.
    /// </summary>
    public DaySchedule Resolve(string employeeId, int? departmentId, DateOnly date) {
        // El horario propio de la persona manda sobre el del
        // departamento al que pertenece.
        var own = Pick(_byEmployee[employeeId], date);
        if (own != null)
            return Build(date, ScheduleSource.Employee, own);
        // The department is consulted only when the person has no assignment of their own that
        // day.
        if (departmentId is int d) {
            var fromDept = Pick(_byDepartment[d], date);
            if (fromDept != null)
                return Build(date, ScheduleSource.Department, fromDept);
        }
        // A day with no assignment is neither a work day nor a rest day.
        return new DaySchedule(date, ScheduleSource.None, null, null);
    }

    /// <summary>
    /// De varias asignaciones vigentes ese día manda la de inicio más
    /// reciente — la última que se dictó. El empate se rompe por la más
    /// nueva: añadir una regla por encima es el uso normal.
    /// </summary>
    private static ScheduleAssignment? Pick(
        IEnumerable<ScheduleAssignment> candidates, DateOnly date) =>
        candidates.Where(a => a.AppliesOn(date))
                  .OrderByDescending(a => a.From)
                  .ThenByDescending(a => a.Id)
                  .FirstOrDefault();

    private DaySchedule Build(DateOnly date, ScheduleSource source, ScheduleAssignment a) =>
        new(date, source, a, ShiftOn(a, date));

    /// <summary>
    /// A fixed shift is checked before a rotation. An id missing from the catalogue gives no shift,
    /// so the day reads as rest.
    /// </summary>
    public ShiftTemplate? ShiftOn(ScheduleAssignment a, DateOnly date) {
        if (a.ShiftTemplateId is int t) {
            if (!_shifts.TryGetValue(t, out var sh))
                return null;
            return sh.Days.Includes(date.DayOfWeek) ? sh : null;
        }
        if (a.RotationId is int r && _rotations.TryGetValue(r, out var rot))
            return ShiftOn(rot, date);
        return null;
    }

    public ShiftTemplate? ShiftOn(ShiftRotation r, DateOnly date) {
        // Position in the cycle follows the order of Index, so gaps between Index values are
        // skipped.
        var slots = r.Slots.OrderBy(s => s.Index).ToList();
        if (slots.Count == 0)
            return null;
        int idx;
        if (r.Unit == RotationUnit.Days)
            idx = Mod(date.DayNumber - r.StartDate.DayNumber, slots.Count);
        else
            idx = Mod((WeekStart(date).DayNumber - WeekStart(r.StartDate).DayNumber) / 7,
                      slots.Count);
        // A slot with no template is a rest position.
        var id = slots[idx].ShiftTemplateId;
        if (id is not int sid || !_shifts.TryGetValue(sid, out var sh))
            return null;
        // En un ciclo por semana, los días que el turno no trabaja son
        // descanso; en un ciclo por día la pauta es de turnos, no de fechas.
        return r.Unit == RotationUnit.Weeks && !sh.Days.Includes(date.DayOfWeek)
                    ? null
                    : sh;
    }

    /// <summary>
    /// El lunes de la semana que contiene la fecha. Una rotación por
    /// semana cuenta ciclos contando semanas, y el lunes es el ancla.
    /// </summary>
    public static DateOnly WeekStart(DateOnly d) =>
        d.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    /// <summary>
    /// C# % keeps the sign of the left operand (-1 % 3 = -1), so n is added back. n must be above
    /// 0, which the empty-slots check ensures.
    /// </summary>
    private static int Mod(int a, int n) => ((a % n) + n) % n;
}
