/*
 * Wraps Windows DPAPI to turn UTF-8 text into Base64 ciphertext and back, with a fixed extra
 * entropy value that must be the same on both sides. Protect throws when not on Windows, while
 * Unprotect reports any failure as null.
 */
using System.Security.Cryptography;
using System.Text;

namespace CyriLin.Data.Diagnostics;

/// <summary>Cifrado DPAPI de secretos, con ámbito del usuario actual o de la máquina.</summary>
public static class Secrets
{
    /// <summary>
    /// Unprotect must pass these same bytes, so changing them makes every previously protected
    /// value undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CyriLin.Db.v1");

    public static string ProtectForUser(string plain) => Protect(plain, DataProtectionScope.CurrentUser);

    public static string ProtectForMachine(string plain) => Protect(plain, DataProtectionScope.LocalMachine);

    /// <summary>null si el valor está vacío o no se puede descifrar.</summary>
    public static string? Unprotect(string protectedBase64, bool machine = false)
    {
        if (string.IsNullOrEmpty(protectedBase64) || !OperatingSystem.IsWindows()) return null;
        try
        {
            // Invalid Base64, the wrong scope, or data protected by another user all throw here
            // and end up as null.
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy,
                machine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    private static string Protect(string plain, DataProtectionScope scope)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI");
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, scope));
    }
}
