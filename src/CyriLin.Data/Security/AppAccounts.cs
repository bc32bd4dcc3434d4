/*
 * Manages application user accounts in the database: it checks and normalizes user names, verifies
 * credentials at login, creates and updates users, and sets passwords. Every lookup uses the same
 * trimmed, lower-case form of the name, so it matches what was stored. Methods that change data
 * return a localized error string, or null on success. They save their changes before writing an
 * entry through Audit.WriteAsync. Password strength checks and hashing are left to PasswordHasher.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Security;

/// <summary>Resultado de un inicio de sesión: el usuario, o el motivo del rechazo.</summary>
public sealed record LoginResult(AppUser? User, string? Error);

/// <summary>Accesos móviles creados y los empleados omitidos, con el motivo.</summary>
public sealed record EmployeeAccessResult(int Created, IReadOnlyList<string> Skipped);

/// <summary>
/// Usuarios de la app: alta, inicio de sesión y contraseñas. Los métodos que cambian algo
/// devuelven el error para mostrar, o null si se hizo, y lo dejan en la bitácora.
/// </summary>
public static class AppAccounts
{
    /// <summary>¿Hay algún usuario? Sin ninguno, el primer uso crea el administrador.</summary>
    public static Task<bool> AnyAsync(CyriLinDbContext db, CancellationToken ct = default) =>
        db.AppUsers.AnyAsync(ct);

    /// <summary>Los nombres de usuario se guardan sin espacios alrededor y en minúsculas.</summary>
    public static string Normalize(string userName) => userName.Trim().ToLowerInvariant();

    /// <summary>
    /// Validates the normalized name, so " Ana.Lopez " becomes "ana.lopez" and passes. Letters
    /// outside a–z, such as accented ones, fail the pattern even after lowering.
    /// </summary>
    public static string? ValidateUserName(string userName)
    {
        var name = Normalize(userName);
        // The length is counted after trimming, so a name made only of spaces has length 0 and is
        // rejected.
        if (name.Length is < 3 or > 50) return L.T("El usuario debe tener entre 3 y 50 caracteres.");
        if (!Regex.IsMatch(name, "^[a-z0-9._-]+$"))
            return L.T("El usuario solo admite letras, números, punto, guion y guion bajo.");
        return null;
    }

    /// <summary>
    /// A missing user and a wrong password give the same message, and both write a failed entry
    /// with the normalized name as actor. The inactive check runs only after the password has
    /// matched, and that rejection writes no audit entry.
    /// </summary>
    public static async Task<LoginResult> LoginAsync(CyriLinDbContext db, string userName, string password,
        CancellationToken ct = default)
    {
        var name = Normalize(userName);
        var user = await db.AppUsers.FirstOrDefaultAsync(u => u.UserName == name, ct);
        if (user is null || !PasswordHasher.Verify(password, user.PasswordHash))
        {
            await Audit.WriteAsync(db, "Login", L.F("Intento fallido para \"{0}\".", name),
                success: false, actor: name, ct: ct);
            return new LoginResult(null, L.T("Usuario o contraseña incorrectos."));
        }
        if (!user.IsActive)
            return new LoginResult(null, L.T("El usuario está desactivado. Pida a un administrador que lo active."));
        // The last-login time is saved before the success entry is written, so a failing save
        // throws and logs nothing.
        user.LastLoginUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        await Audit.WriteAsync(db, "Login", L.T("Inicio de sesión."), actor: user.UserName, ct: ct);
        return new LoginResult(user, null);
    }

    /// <summary>
    /// Checks run in this order: user name, full name, password strength, then the employee link
    /// for the Employee role, and last the uniqueness of the user name. For any other role, the
    /// trimmed employeeId is stored without checks.
    /// </summary>
    public static async Task<string?> CreateAsync(CyriLinDbContext db, string userName, string fullName,
        string password, AppRole role, string? employeeId = null, bool mustChange = false)
    {
        var name = Normalize(userName);
        if (ValidateUserName(name) is { } nameError) return nameError;
        if (string.IsNullOrWhiteSpace(fullName)) return L.T("Escriba el nombre completo.");
        if (PasswordHasher.Weakness(password) is { } weak) return weak;
        // An employeeId made only of whitespace becomes null, so for the Employee role it fails
        // the check below.
        employeeId = string.IsNullOrWhiteSpace(employeeId) ? null : employeeId.Trim();
        if (role == AppRole.Employee)
        {
            if (employeeId is null || !await db.Employees.AnyAsync(e => e.UserId == employeeId))
                return L.T("Elija el empleado vinculado a este usuario.");
            if (await db.AppUsers.AnyAsync(u => u.EmployeeId == employeeId))
                return L.F("El empleado {0} ya tiene acceso a la app.", employeeId);
        }
        if (await db.AppUsers.AnyAsync(u => u.UserName == name))
            return L.F("Ya existe el usuario \"{0}\".", name);

        db.AppUsers.Add(new AppUser
        {
            UserName = name,
            FullName = fullName.Trim(),
            PasswordHash = PasswordHasher.Hash(password),
            Role = role,
            IsActive = true,
            MustChangePassword = mustChange,
            EmployeeId = employeeId,
        });
        // The audit entry follows a successful save. If SaveChangesAsync throws, the exception
        // propagates and nothing is logged.
        await db.SaveChangesAsync();
        await Audit.WriteAsync(db, "UserCreate", L.F("Usuario {0} creado ({1}).", name, Permissions.RoleName(role)));
        return null;
    }

    /// <summary>
    /// Example: admin A is active and admin B is inactive. Demoting or deactivating A is refused
    /// because B does not count. Changing B is allowed because B is not currently active.
    /// </summary>
    public static async Task<string?> UpdateAsync(CyriLinDbContext db, int id, string fullName, AppRole role, bool isActive)
    {
        var user = await db.AppUsers.FirstOrDefaultAsync(u => u.Id == id);
        if (user is null) return L.T("El usuario no existe.");
        if (string.IsNullOrWhiteSpace(fullName)) return L.T("Escriba el nombre completo.");
        // The last active administrator can neither lose the role nor be deactivated.
        if (user.Role == AppRole.Admin && user.IsActive && (role != AppRole.Admin || !isActive)
            && !await db.AppUsers.AnyAsync(u => u.Id != id && u.Role == AppRole.Admin && u.IsActive))
            return L.T("Debe quedar al menos un administrador activo.");

        // The change list and message are built before the assignments below, because they compare
        // the old values with the new ones. A change to the full name is never listed.
        var changes = new List<string>();
        if (user.Role != role)
            changes.Add(L.F("rol {0} → {1}", Permissions.RoleName(user.Role), Permissions.RoleName(role)));
        if (user.IsActive != isActive)
            changes.Add(L.T(isActive ? "activado" : "desactivado"));
        // When an active user is deactivated, the message mentions only the deactivation, even if
        // the role changed at the same time.
        var message = user.IsActive && !isActive
            ? L.F("Usuario \"{0}\" desactivado.", user.UserName)
            : L.F("Usuario {0} modificado{1}.", user.UserName, changes.Count == 0 ? "" : ": " + string.Join(", ", changes));
        user.FullName = fullName.Trim();
        user.Role = role;
        user.IsActive = isActive;
        await db.SaveChangesAsync();
        await Audit.WriteAsync(db, "UserUpdate", message);
        return null;
    }

    /// <summary>Contraseña puesta por un administrador.</summary>
    public static async Task<string?> SetPasswordAsync(CyriLinDbContext db, int id, string password)
    {
        // The old password is not checked here. MustChangePassword keeps its current value.
        var user = await db.AppUsers.FirstOrDefaultAsync(u => u.Id == id);
        if (user is null) return L.T("El usuario no existe.");
        if (PasswordHasher.Weakness(password) is { } weak) return weak;
        user.PasswordHash = PasswordHasher.Hash(password);
        await db.SaveChangesAsync();
        await Audit.WriteAsync(db, "UserPassword", L.F("Contraseña de {0} restablecida.", user.UserName));
        return null;
    }

    /// <summary>El usuario cambia su propia contraseña; deja de estar obligado a cambiarla.</summary>
    public static async Task<string?> ChangeOwnPasswordAsync(CyriLinDbContext db, string userName,
        string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var name = Normalize(userName);
        var user = await db.AppUsers.FirstOrDefaultAsync(u => u.UserName == name, ct);
        if (user is null) return L.T("El usuario no existe.");
        // The current password is verified first. Only then is the new one compared with it, by
        // plain string equality, and checked for strength.
        if (!PasswordHasher.Verify(currentPassword, user.PasswordHash)) return L.T("La contraseña actual no es correcta.");
        if (newPassword == currentPassword) return L.T("La contraseña nueva debe ser distinta de la actual.");
        if (PasswordHasher.Weakness(newPassword) is { } weak) return weak;
        user.PasswordHash = PasswordHasher.Hash(newPassword);
        // Clearing the flag here is the only place in this class where it is set to false.
        user.MustChangePassword = false;
        await db.SaveChangesAsync(ct);
        await Audit.WriteAsync(db, "UserPassword", L.F("{0} cambió su contraseña.", user.UserName), actor: user.UserName, ct: ct);
        return null;
    }

    /// <summary>
    /// Acceso a la app móvil para cada empleado: usuario = su código, la contraseña inicial dada
    /// y obligación de cambiarla al entrar.
    /// </summary>
    public static async Task<EmployeeAccessResult> CreateEmployeeAccessAsync(CyriLinDbContext db,
        IEnumerable<string> employeeIds, string password)
    {
        // Each account is saved inside the loop. A failure partway through keeps the accounts
        // already created and throws before the summary entry is written.
        var created = 0;
        var skipped = new List<string>();
        // Distinct compares the raw strings, so "E01" and " E01" are treated as separate ids. Only
        // the user name is normalized: "E01" becomes user "e01", while EmployeeId stays "E01".
        foreach (var id in employeeIds.Distinct())
        {
            var emp = await db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.UserId == id);
            var name = Normalize(id);
            // A missing employee and an inactive one are reported with the same reason.
            if (emp is null || !emp.IsActive) { skipped.Add(L.F("{0}: empleado inactivo", id)); continue; }
            if (await db.AppUsers.AnyAsync(u => u.EmployeeId == id)) { skipped.Add(L.F("{0}: ya tiene acceso", id)); continue; }
            if (await db.AppUsers.AnyAsync(u => u.UserName == name)) { skipped.Add(L.F("{0}: el usuario ya existe", id)); continue; }
            db.AppUsers.Add(new AppUser
            {
                UserName = name,
                FullName = emp.Name,
                PasswordHash = PasswordHasher.Hash(password),
                Role = AppRole.Employee,
                IsActive = true,
                MustChangePassword = true,
                EmployeeId = id,
            });
            await db.SaveChangesAsync();
            created++;
        }
        // A single entry records the count, and only when at least one account was created.
        // Skipped ids go back to the caller and are not logged.
        if (created > 0)
            await Audit.WriteAsync(db, "UserCreate", L.F("Acceso móvil creado para {0} empleado(s).", created));
        return new EmployeeAccessResult(created, skipped);
    }
}
