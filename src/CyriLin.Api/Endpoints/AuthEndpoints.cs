/*
 * Maps the authentication routes under /auth: an anonymous, rate-limited login that checks
 * credentials through AppAccounts and issues a JWT through TokenService, a current-user route that
 * reads its data from the token's claims, and a self-service password change. The
 * must-change-password flag in /yo comes from HttpContext.Items under MustChangePasswordItem, not
 * from the token. AllowedWhileMustChange lists the full paths of /yo, the password change and a
 * time route.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using CyriLin.Contracts;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Security;

namespace CyriLin.Api.Endpoints;

public static class AuthEndpoints
{
    public const string LoginRateLimit = "login";
    public const string MustChangePasswordItem = "dravonix.mustChangePassword";

    public static void MapAuthEndpoints(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/auth").WithTags("Autenticación");

        group.MapPost("/login", async Task<IResult> (LoginRequest req, CyriLinDbContext db, TokenService tokens, CancellationToken ct) =>
        {
            // A blank user name or an empty password gets the same 401 text as a failed login,
            // without querying the database; a whitespace-only password is not empty, so it still
            // goes to LoginAsync.
            if (string.IsNullOrWhiteSpace(req.UserName) || string.IsNullOrEmpty(req.Password))
                return Results.Problem(
                    detail: L.T("Usuario o contraseña incorrectos."),
                    statusCode: StatusCodes.Status401Unauthorized);

            var result = await AppAccounts.LoginAsync(db, req.UserName, req.Password, ct);
            // When LoginAsync returns no user, its Error text is sent as the problem detail, and
            // the code assumes it is non-null.
            if (result.User is null)
                return Results.Problem(
                    detail: result.Error!,
                    statusCode: StatusCodes.Status401Unauthorized);

            // The claims are copied from the user at this moment, so later changes to role or name
            // only show up after a new login.
            var (token, expires) = tokens.Create(result.User);
            return Results.Ok(new LoginResponse(token, expires, result.User.UserName,
                result.User.FullName, result.User.Role.ToString(),
                result.User.MustChangePassword, result.User.EmployeeId));
        })
        .AllowAnonymous()
        .RequireRateLimiting(LoginRateLimit)
        .Produces<LoginResponse>()
        .ProducesProblem(StatusCodes.Status401Unauthorized)
        .ProducesProblem(StatusCodes.Status429TooManyRequests)
        .WithSummary("Inicia sesión y devuelve un token JWT (máximo de intentos por minuto y por IP).");

        // A missing claim becomes an empty string, except employee_id, which stays null. The flag
        // is true only when the item holds a boolean true, so an absent item reads as false.
        group.MapGet("/yo", (ClaimsPrincipal user, HttpContext http) => Results.Ok(new MeResponse(
            user.Actor() ?? "",
            user.FindFirst("full_name")?.Value ?? "",
            user.FindFirst("role")?.Value ?? "",
            user.FindFirst("employee_id")?.Value,
            http.Items[MustChangePasswordItem] is true)))
            .RequireAuthorization()
            .Produces<MeResponse>()
            .WithSummary("Usuario de la sesión actual.");

        group.MapPost("/cambiar-clave", async Task<IResult> (
            ChangePasswordRequest req,
            ClaimsPrincipal user,
            CyriLinDbContext db,
            CancellationToken ct) =>
        {
            // Without a name claim, the user name is empty. Null passwords are passed as empty
            // strings, and any error from ChangeOwnPasswordAsync is reported under the newPassword
            // key as a 400; success returns 204.
            var userName = user.Actor() ?? "";
            var error = await AppAccounts.ChangeOwnPasswordAsync(
                db, userName, req.CurrentPassword ?? "", req.NewPassword ?? "", ct);
            return error is not null
                ? Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["newPassword"] = [error],
                })
                : Results.NoContent();
        })
        .RequireAuthorization()
        .Produces(StatusCodes.Status204NoContent)
        .ProducesValidationProblem()
        .WithSummary("Cambia la propia contraseña (obligatorio la primera vez con la contraseña inicial).");
    }

    /// <summary>Únicas rutas permitidas mientras <c>MustChangePassword</c> sea true.</summary>
    public static readonly string[] AllowedWhileMustChange = ["/api/v1/auth/yo", "/api/v1/auth/cambiar-clave", "/api/v1/hora"];
}
