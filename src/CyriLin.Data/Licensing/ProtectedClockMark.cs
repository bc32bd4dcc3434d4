using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CyriLin.Data.Diagnostics;

namespace CyriLin.Data.Licensing;

/// <summary>La hora más alta que vio esta instalación. Sin ella, retrasar el reloj
/// del sistema devolvería la vida a un token vencido.
///
/// DPapi (ámbito Usuario): copiar el archivo a otro equipo, o desde otro usuario,
/// no es válido.</summary>
public sealed class ProtectedClockMark
{
    private readonly string _file;

    // Sin clave secreta: DPapi detiene copiar el archivo a OTRO usuario o equipo.
    private static readonly byte[] MacKey = SHA256.HashData(Encoding.UTF8.GetBytes("CyriLin.Licencia.Marca.v1"));

    public ProtectedClockMark(string file) => _file = file;

    /// <summary>NULL si el archivo falta, no se puede descifrar o su sello no coincide.</summary>
    public DateTimeOffset? Read()
    {
        try
        {
            if (!File.Exists(_file)) return null;
            var plain = Secrets.Unprotect(File.ReadAllText(_file));
            var parts = plain?.Split('|');
            // The plaintext must be exactly "ticks|hexmac". Anything else counts as having no
            // mark.
            if (parts is not { Length: 2 }) return null;
            // Comparación en tiempo constante del sello.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(parts[1]), HMACSHA256.HashData(MacKey, Encoding.UTF8.GetBytes(parts[0]))))
                return null;
            // The value is stored as UTC ticks, so it is returned with a zero offset.
            return new DateTimeOffset(long.Parse(parts[0], CultureInfo.InvariantCulture), TimeSpan.Zero);
        }
        catch { return null; }
    }

    public void Remember(DateTimeOffset now)
    {
        var current = Read();
        // The mark only moves forward. When the clock is behind the saved mark, the later value is
        // kept.
        if (current is { } c && c >= now) return;
        try
        {
            // Only UTC ticks are stored, so the offset of now is dropped.
            var ticks = now.UtcTicks.ToString(CultureInfo.InvariantCulture);
            var mac = Convert.ToHexString(HMACSHA256.HashData(MacKey, Encoding.UTF8.GetBytes(ticks)));
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, Secrets.ProtectForUser(ticks + "|" + mac));
        }
        catch { }
    }
}
