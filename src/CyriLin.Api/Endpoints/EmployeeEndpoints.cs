/*
 * Maps the employee HTTP endpoints under /empleados for listing, reading, creating, updating and
 * deactivating records through the database context, and every route requires the "edicion"
 * authorization policy. Create and update validate the input, save it, write an audit entry, and
 * then reload the employee through Find. That reload brings in the department and position, so the
 * returned DTO carries their names. Delete only clears IsActive and stamps UpdatedUtc. The small
 * static helpers build problem results and clamp paging values.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Contracts;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Core.Entities;
using CyriLin.Data.Security;

namespace CyriLin.Api.Endpoints;

/// <summary>Empleados (maestra + operaciones básicas) sobre la API real.</summary>
public static class EmployeeEndpoints
{
    /// <summary>Máximo de filas por página para no cargar miles de empleados a la vez.</summary>
    public const int MaxPageSize = 500;

    /// <summary>
    /// Normalizes the paging inputs. A page below 1 becomes 1, and the size defaults to 100 and is
    /// clamped to 1..MaxPageSize. For example, (null, 1000) gives (1, 500) and (0, 0) gives (1, 1).
    /// </summary>
    internal static (int Pagina, int Tamano) Paging(int? page, int? size)
        => (Math.Max(1, page ?? 1), Math.Clamp(size ?? 100, 1, MaxPageSize));

    /// <summary>
    /// Department and position names come from the navigation properties, so they are null unless
    /// the query included them, as the list query and Find do.
    /// </summary>
    private static EmployeeDto Dto(Employee e) => new(
        e.UserId, e.Name, e.CardNumber, e.IsActive,
        e.DepartmentId, e.Department?.Name,
        e.PositionId, e.Position?.Name,
        e.CreatedUtc, e.UpdatedUtc);

    public static void MapEmployeeEndpoints(this RouteGroupBuilder api)
    {
        // Routes added to this group inherit the tag and the "edicion" policy.
        var g = api.MapGroup("/empleados").WithTags("Empleados").RequireAuthorization("edicion");

        g.MapGet("/", async (CyriLinDbContext db, string? buscar, bool? soloActivos,
            int? departamentoId, int? pagina, int? tamano, CancellationToken ct) =>
        {
            var (page, size) = Paging(pagina, tamano);

            var q = db.Employees.AsNoTracking()
                .Include(e => e.Department).Include(e => e.Position)
                .AsQueryable();
            // Inactive employees are hidden unless soloActivos is explicitly false. Omitting the
            // parameter behaves like true.
            if (soloActivos ?? true) q = q.Where(e => e.IsActive);
            if (departamentoId is int dep) q = q.Where(e => e.DepartmentId == dep);
            if (!string.IsNullOrWhiteSpace(buscar))
            {
                var t = buscar.Trim();
                // The trimmed term is matched as a substring against code, name or card number.
                // Rows with no card can still match on code or name.
                q = q.Where(e => e.UserId.Contains(t) || e.Name.Contains(t)
                                 || (e.CardNumber != null && e.CardNumber.Contains(t)));
            }

            // The total is counted on the filtered query before Skip and Take, so it reports every
            // match and not just the page.
            var total = await q.CountAsync(ct);
            // Ordering by name and then by code gives a stable order, so pages neither overlap nor
            // skip rows. Page 3 with size 100 skips 200 rows.
            var pagina_ = await q.OrderBy(e => e.Name).ThenBy(e => e.UserId)
                .Skip((page - 1) * size).Take(size).ToListAsync(ct);

            return Results.Ok(new Paged<EmployeeDto>(pagina_.Select(Dto).ToList(), total, page, size));
        })
        .WithSummary("Lista de empleados con búsqueda por código, nombre o tarjeta.")
        .Produces<Paged<EmployeeDto>>();

        g.MapGet("/{codigo}", async (string codigo, CyriLinDbContext db, CancellationToken ct) =>
        {
            // Find returns null for an unknown code, and that becomes a 404 problem.
            var emp = await Find(db, codigo, ct);
            return emp is null ? NotFound(codigo) : Results.Ok(Dto(emp));
        })
        .WithSummary("Un empleado por su código.")
        .Produces<EmployeeDto>().ProducesProblem(404);

        g.MapPost("/", async (EmployeeCreate req, CyriLinDbContext db,
            System.Security.Claims.ClaimsPrincipal user, CancellationToken ct) =>
        {
            // A missing code becomes an empty string, which ValidateCode reports as "Falta el
            // código".
            var code = req.UserId?.Trim() ?? "";
            if (ValidateCode(code) is { } error1) return Results.ValidationProblem(new Dictionary<string, string[]> { ["empleado"] = [error1] });
            // The new code is passed as the employee being edited. A card held by another employee
            // is therefore still reported as a clash.
            if (await ValidateData(db, req.Name, req.CardNumber, req.DepartmentId, req.PositionId, code, ct) is { } error2) return Results.ValidationProblem(new Dictionary<string, string[]> { ["empleado"] = [error2] });

            // The duplicate check runs after validation, so a taken code yields 409 and not a
            // validation problem.
            if (await db.Employees.AnyAsync(e => e.UserId == code, ct))
                return Results.Problem(L.F("Ya existe el empleado {0}.", code), statusCode: 409);

            var emp = new Employee
            {
                UserId = code,
                Name = req.Name.Trim(),
                CardNumber = Clean(req.CardNumber),
                DepartmentId = req.DepartmentId,
                PositionId = req.PositionId,
                IsActive = req.IsActive,
            };
            db.Employees.Add(emp);
            await db.SaveChangesAsync(ct);
            // The audit entry is written after the employee row is saved, using the authenticated
            // user as actor.
            await Audit.WriteAsync(db, "ApiEmployee", L.F("Empleado {0} creado desde la API.", code), code,
                actor: user.Actor(), ct: ct);

            // The row was just saved, so Find is expected to return it with its department and
            // position loaded. The response also carries a Location header built from the code.
            var creados = await Find(db, code, ct);
            return Results.Created($"/api/v1/empleados/{code}", Dto(creados!));
        })
        .WithSummary("Crea un empleado en la base (no lo envía a los relojes: eso se hace en Enrolamiento).")
        .Produces<EmployeeDto>(StatusCodes.Status201Created)
        .ProducesValidationProblem().ProducesProblem(409);

        g.MapPut("/{codigo}", async (string codigo, EmployeeUpdate req,
            CyriLinDbContext db, System.Security.Claims.ClaimsPrincipal user, CancellationToken ct) =>
        {
            // The load is tracked, unlike Find, so the property changes below are persisted by
            // SaveChangesAsync.
            var emp = await db.Employees.FirstOrDefaultAsync(x => x.UserId == codigo, ct);
            if (emp is null) return NotFound(codigo);
            // The code in the route is not revalidated because it already matched a row. Passing
            // it lets the employee keep its own card without a clash.
            if (await ValidateData(db, req.Name, req.CardNumber, req.DepartmentId, req.PositionId, codigo, ct) is { } error)
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["empleado"] = [error] });

            emp.Name = req.Name.Trim();
            emp.CardNumber = Clean(req.CardNumber);
            emp.DepartmentId = req.DepartmentId;
            emp.PositionId = req.PositionId;
            emp.IsActive = req.IsActive;
            // UpdatedUtc is set by hand on each write. The create path leaves it untouched.
            emp.UpdatedUtc = DateTime.UtcNow;

            await db.SaveChangesAsync(ct);
            await Audit.WriteAsync(db, "ApiEmployee", L.F("Empleado {0} modificado desde la API.", codigo), codigo,
                actor: user.Actor(), ct: ct);
            // The employee is reloaded so the DTO shows the names of the department and position
            // that were just assigned.
            var editado = await Find(db, codigo, ct);
            return Results.Ok(Dto(editado!));
        })
        .WithSummary("Modifica nombre, tarjeta, departamento, cargo o estado (no cambia los relojes).")
        .Produces<EmployeeDto>().ProducesValidationProblem().ProducesProblem(404);

        g.MapDelete("/{codigo}", async (string codigo, CyriLinDbContext db,
            System.Security.Claims.ClaimsPrincipal user, CancellationToken ct) =>
        {
            // Deleting an already inactive employee still succeeds, rewrites UpdatedUtc and adds
            // another audit entry.
            var emp = await db.Employees.FirstOrDefaultAsync(x => x.UserId == codigo, ct);
            if (emp is null) return NotFound(codigo);

            // Baja lógica: el empleado y su historial de marcas se conservan.
            emp.IsActive = false;
            emp.UpdatedUtc = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
            await Audit.WriteAsync(db, "ApiEmployee", L.F("Empleado {0} desactivado desde la API.", codigo), codigo,
                actor: user.Actor(), ct: ct);
            return Results.NoContent();
        })
        .WithSummary("Desactiva un empleado (no borra sus marcas ni lo quita de los relojes).")
        .Produces(StatusCodes.Status204NoContent).ProducesProblem(404);
    }

    /// <summary>
    /// Uses a no-tracking read with department and position included, shared by GET and by the
    /// responses of the write endpoints.
    /// </summary>
    private static Task<Employee?> Find(CyriLinDbContext db, string code, CancellationToken ct)
        => db.Employees.AsNoTracking()
            .Include(e => e.Department).Include(e => e.Position)
            .FirstOrDefaultAsync(e => e.UserId == code, ct);

    internal static IResult NotFound(string code)
        => Results.Problem(L.F("No existe el empleado {0}.", code), statusCode: 404);

    internal static IResult Conflict(string message) => Results.Problem(message, statusCode: 409);

    internal static IResult Validation(string field, string message)
        => Results.ValidationProblem(new Dictionary<string, string[]> { [field] = [message] });

    internal static IResult Unprocessable(string message) => Results.Problem(message, statusCode: 422);

    /// <summary>
    /// Blank or whitespace-only input is stored as null, and anything else is trimmed. For example,
    /// "  42 " becomes "42".
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Valida el código: solo dígitos, hasta 9. Devuelve el motivo o null si es válido.</summary>
    public static string? ValidateCode(string code)
    {
        // The checks run in order: empty, then non-digits, then length. "12a" fails the digit
        // check, and "0123456789" fails only the 9-digit limit.
        if (code.Length == 0) return L.T("Falta el código.");
        // char.IsAsciiDigit accepts only 0-9, so other Unicode digits are rejected.
        if (!code.All(char.IsAsciiDigit)) return L.T("El código debe tener solo dígitos.");
        if (code.Length > 9) return L.T("El código admite hasta 9 dígitos.");
        return null;
    }

    /// <summary>
    /// Valida nombre, tarjeta, departamento y cargo. Devuelve el motivo legible o null si todo
    /// está bien. <paramref name="codigo"/> es el empleado que se edita (al crear no existe todavía).
    /// </summary>
    private static async Task<string?> ValidateData(CyriLinDbContext db, string? name, string? card,
        int? departmentId, int? positionId, string codigo, CancellationToken ct)
    {
        // Name and card are trimmed before the checks, so the 24-character name limit applies to
        // the trimmed text.
        name = name?.Trim() ?? "";
        card = card?.Trim() ?? "";

        if (name.Length == 0) return L.T("Falta el nombre.");
        if (name.Length > 24) return L.F("El nombre admite hasta {0} caracteres (límite del reloj).", 24);
        // A non-empty card must parse as an unsigned 64-bit integer, so "12a" is rejected.
        if (card.Length > 0 && !ulong.TryParse(card, out _)) return L.T("La tarjeta debe ser numérica.");

        // Sin tarjeta no hay nada que chocar.
        if (card.Length > 0 && await db.Employees.AnyAsync(e => e.CardNumber == card && e.UserId != codigo, ct))
            return L.T("La tarjeta ya es de otro empleado.");

        // Null department or position ids skip the existence check, leaving the employee
        // unassigned.
        if (departmentId is int d && !await db.Departments.AnyAsync(x => x.Id == d, ct))
            return L.T("No existe el departamento.");
        if (positionId is int p && !await db.Positions.AnyAsync(x => x.Id == p, ct))
            return L.T("No existe el cargo.");

        return null;
    }
}
