/*
 * Issues HMAC-SHA256 JWTs for an AppUser and builds the matching validation parameters. Both use
 * the same settings and key, so issuer, audience and claim names agree between issuing and
 * checking.
 */
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Security.Cryptography;
using CyriLin.Core.Entities;

namespace CyriLin.Api;

/// <summary>Emisión y validación de tokens JWT.</summary>
public sealed class TokenService(JwtSettings settings, SymmetricSecurityKey key, TimeProvider time)
{
    /// <summary>
    /// These names are both the claim keys written in Create and the NameClaimType and
    /// RoleClaimType used in validation, which lets IsInRole read the role claim.
    /// </summary>
    public const string NameClaim = "name";
    public const string RoleClaim = "role";

    public (string Token, DateTime ExpiresAtUtc) Create(AppUser user)
    {
        // With the default ExpiresMinutes of 480, a token issued at 08:00 UTC expires at 16:00
        // UTC. Validation then allows one extra minute of clock skew.
        var now = time.GetUtcNow().UtcDateTime;
        var expires = now.AddMinutes(settings.ExpiresMinutes);
        var claims = new Dictionary<string, object>
        {
            [JwtRegisteredClaimNames.Sub] = user.Id.ToString(),
            [NameClaim] = user.UserName,
            [RoleClaim] = user.Role.ToString(),
            ["full_name"] = user.FullName,
        };
        // The employee_id claim is left out rather than written empty, so /yo reports null for
        // users without an employee.
        if (user.EmployeeId is not null)
            claims["employee_id"] = user.EmployeeId;

        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = settings.Issuer,
            Audience = settings.Audience,
            IssuedAt = now,
            NotBefore = now,
            Expires = expires,
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256),
            Claims = claims,
        };

        var token = new JsonWebTokenHandler().CreateToken(descriptor);
        return (token, expires);
    }

    /// <summary>
    /// Parámetros de validación de la autenticación JWT. Incluye
    /// <see cref="TokenValidationParameters.NameClaimType"/>
    /// y <see cref="TokenValidationParameters.RoleClaimType"/> para que
    /// <c>IsInRole</c> funcione con la claim <c>role</c>.
    /// </summary>
    public TokenValidationParameters ValidationParameters() => new()
    {
        ValidIssuer = settings.Issuer,
        ValidAudience = settings.Audience,
        IssuerSigningKey = key,
        ValidateIssuerSigningKey = true,
        ClockSkew = TimeSpan.FromMinutes(1),
        NameClaimType = NameClaim,
        RoleClaimType = RoleClaim,
    };
}

/// <summary>
/// Actor reads the literal "name", which must stay equal to NameClaim.
/// </summary>
public static class ClaimsExtensions
{
    /// <summary>Nombre de usuario del token actual.</summary>
    public static string? Actor(this ClaimsPrincipal user) => user.FindFirst("name")?.Value;
}
