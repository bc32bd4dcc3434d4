using CyriLin.Data.Diagnostics;

namespace CyriLin.Data.Licensing;

/// <summary>Marca en ProgramData de QUE la prueba de 30 días ya se usó en esta máquina.
/// Vive fuera de la carpeta de la licencia, así que reinstalar no arranca una prueba nueva.</summary>
public sealed class TrialMarker
{
    private readonly string _file;

    public TrialMarker(string file) => _file = file;

    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CyriLin", "licencia", "prueba.dat");

    /// <summary>
    /// Only the file's existence counts and its contents are never read. A file that is unreadable
    /// or was copied in still marks the trial as used.
    /// </summary>
    public bool Used => File.Exists(_file);

    public void MarkUsed(string fingerprint)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Written with machine scope, not user scope. The fingerprint and UTC time are
            // recorded, but Used does not look at them.
            File.WriteAllText(_file, Secrets.ProtectForMachine($"{fingerprint}|{DateTime.UtcNow:O}"));
        }
        catch { }
    }
}
