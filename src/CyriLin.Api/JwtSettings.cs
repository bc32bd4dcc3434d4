using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace CyriLin.Api;

/// <summary>Configuración de los tokens JWT.</summary>
public sealed class JwtSettings
{
    /// <summary>
    /// Counted in characters of Key, which is UTF-8 encoded, so 32 ASCII characters give 256 bits
    /// for HMAC-SHA256.
    /// </summary>
    public const int MinKeyLength = 32;

    public string Issuer { get; set; } = "CyriLin";
    public string Audience { get; set; } = "CyriLin.Api";
    public string Key { get; set; } = "";
    public int ExpiresMinutes { get; set; } = 480;
    public string KeyFile { get; set; } = "";

    /// <summary>
    /// Clave de firma: <see cref="Key"/> o, si es demasiado corta, el contenido
    /// de <see cref="KeyFile"/>. En desarrollo, sin clave válida, se genera una
    /// temporal.
    /// </summary>
    public SymmetricSecurityKey SigningKey(bool development, ILogger? log = null)
    {
        // The file is read only when Key is too short. Its trimmed content replaces Key, so later
        // calls reuse it without reading again.
        if (Key.Length < MinKeyLength && KeyFile.Length > 0 && File.Exists(KeyFile))
            Key = File.ReadAllText(KeyFile).Trim();

        if (Key.Length < MinKeyLength)
        {
            if (!development)
                throw new InvalidOperationException(
                    $"Jwt:Key debe tener al menos {MinKeyLength} caracteres. Configúrela en el servidor (ver docs/despliegue-api.md).");

            // 48 random bytes give 64 Base64 characters, above MinKeyLength. The key exists only
            // in memory.
            Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
            log?.LogWarning("Jwt:Key no está configurada: se usa una clave temporal de desarrollo.");
        }

        return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Key));
    }
}
