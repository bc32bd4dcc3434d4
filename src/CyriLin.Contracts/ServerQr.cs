using System.Text.RegularExpressions;

namespace CyriLin.Contracts;

/// <summary>URL del servidor embebida en un QR de configuración.</summary>
public static partial class ServerQr
{
    /// <summary>Texto del QR: URL + fragmento <c>#empresa=NOMBRE</c> opcional (interoperable
    /// con el lector nativo que ignora todo lo que va a partir de '#').</summary>
    public static string Build(string apiUrl, string? company = null)
    {
        var u = apiUrl.Trim();
        if (u.Length == 0)
        {
            throw new ArgumentException("URL vacía", nameof(apiUrl));
        }

        // Any existing fragment is dropped so the output carries at most one '#', the company tag.
        var hash = u.IndexOf('#');
        if (hash >= 0)
        {
            u = u[..hash];
        }

        if (!u.EndsWith('/'))
        {
            u += "/";
        }

        // The company is escaped so spaces or '#' inside it cannot break the fragment; Parse
        // unescapes it.
        return string.IsNullOrWhiteSpace(company) ? u : u + CompanyTag + Uri.EscapeDataString(company.Trim());
    }

    /// <summary>Parsea el QR: devuelve la URL y el nombre de empresa si viene embebido, o
    /// <c>null</c> si el texto no es una URL plausible.</summary>
    public static (string Url, string? Company)? Parse(string? text)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
        {
            return null;
        }

        string? company = null;
        // The match ignores case, and everything after the tag is taken as the company.
        var idx = raw.IndexOf(CompanyTag, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            company = Uri.UnescapeDataString(raw[(idx + CompanyTag.Length)..]).Trim();
            if (company.Length == 0)
            {
                company = null;
            }

            raw = raw[..idx];
        }
        else
        {
            var anyHash = raw.IndexOf('#');
            if (anyHash >= 0)
            {
                raw = raw[..anyHash]; // otro fragmento cualquiera: se ignora
            }
        }

        // The fragment is already cut here, so only the URL part decides the scheme.
        if (raw.Contains("://", StringComparison.Ordinal)
            && !raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return null; // esquema no-http tipo WIFI:/VCARD:
        }

        if (raw.Contains(' ') || raw.Length > 300)
        {
            return null; // una URL real no tiene espacios ni es larguísima
        }

        if (!raw.Contains("://", StringComparison.Ordinal) && !HostLike().IsMatch(raw))
        {
            return null; // ruido tipo "hola mundo"
        }

        return (raw, company);
    }

    [GeneratedRegex(@"^[A-Za-z0-9.\-]+(:\d{1,5})?(/[^\s;]*)?$")]
    private static partial Regex HostLike();

    private const string CompanyTag = "#empresa=";
}
