using System.Text;

namespace CyriLin.Desktop.Services;

/// <summary>
/// Registro de fallos no controlados de la app (<c>%LocalAppData%\CyriLin\errores.log</c>): fecha,
/// de dónde vino y la excepción completa. Escribir aquí nunca lanza.
/// </summary>
public static class ErrorLog
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CyriLin", "errores.log");

    public static void Write(string source, Exception ex)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] {ex}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch { /* el registro de errores no puede provocar otro error */ }
    }
}
