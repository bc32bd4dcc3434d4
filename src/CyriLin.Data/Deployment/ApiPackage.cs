using System.IO.Compression;
using CyriLin.Core.Localization;

namespace CyriLin.Data.Deployment;

/// <summary>
/// El paquete de publicación del servidor. El instalador normal ya incluye la API
/// compilada (<c>&lt;app&gt;\api</c>). Para un paquete del servidor separado —sin
/// instalador— primero se reutiliza esa carpeta si existe y si no se reconstruye
/// desde el código fuente con <c>dotnet publish</c> (sólo en una máquina de desarrollo).
/// </summary>
public static class ApiPackage
{
    public const string ApiDll = "CyriLin.Api.dll";

    /// <summary>
    /// The folder only counts if the API DLL is inside, so a leftover empty api folder is not taken
    /// as a build.
    /// </summary>
    public static string? BundledFolder(string? appFolder = null)
    {
        var folder = Path.Combine(appFolder ?? AppContext.BaseDirectory, "api");
        return File.Exists(Path.Combine(folder, ApiDll)) ? folder : null;
    }

    public static string? SourceProject(string? appFolder = null)
    {
        // Stops at the first folder above that holds the solution. If that folder lacks the
        // project, the result is null and the search does not keep climbing.
        for (var d = new DirectoryInfo(appFolder ?? AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            if (!File.Exists(Path.Combine(d.FullName, "CyriLin.sln"))) continue;
            var project = Path.Combine(d.FullName, "src", "CyriLin.Api", "CyriLin.Api.csproj");
            return File.Exists(project) ? project : null;
        }
        return null;
    }

    /// <summary>
    /// Display text only. PrepareAsync builds its own argument list.
    /// </summary>
    public static string PublishCommand(string project, string output) =>
        $"dotnet publish \"{project}\" -c Release -r win-x64 --self-contained true -o \"{output}\"";

    /// <summary>Deja lista la carpeta de la API: copia la incluida o la genera.</summary>
    public static async Task<string> PrepareAsync(string output, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Everything in output is deleted first so files from an earlier run never mix in. The
        // caller must pass a folder meant only for this.
        if (Directory.Exists(output)) Directory.Delete(output, recursive: true);
        Directory.CreateDirectory(output);

        // La instalación normal ya incluye la API: se reutiliza, sin compilar nada.
        if (BundledFolder() is { } bundled)
        {
            progress?.Report(L.T("Copiando la API incluida con la app…"));
            foreach (var f in Directory.EnumerateFiles(bundled, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the bundled subfolder layout.
                var rel = Path.GetRelativePath(bundled, f);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(output, rel))!);
                File.Copy(f, Path.Combine(output, rel), overwrite: true);
            }
            return output;
        }

        // Reconstrucción desde código fuente: sólo en una máquina de desarrollo.
        var project = SourceProject()
            ?? throw new InvalidOperationException(L.T(
                "No se encontró la API: esta instalación no la incluye (carpeta api junto a la app). Actualice la app."));

        progress?.Report(L.T("Generando la API desde el código (dotnet publish, puede tardar unos minutos)…"));
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        // ArgumentList quotes each item, so paths with spaces pass through intact.
        foreach (var arg in new[] { "publish", project, "-c", "Release", "-r", "win-x64", "--self-contained", "true",
                                    "-o", output, "-nologo", "-v", "q" })
            psi.ArgumentList.Add(arg);
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Both pipes are drained while the process runs. Waiting for exit first could stall once a
        // pipe buffer fills.
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        var stderr = p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        if (p.ExitCode != 0)
        {
            var all = await stdout + "\n" + await stderr;
            // At most five lines containing "error" are kept. The text may be empty if none match.
            var why = all.Split('\n').Where(l => l.Contains("error", StringComparison.OrdinalIgnoreCase)).Take(5);
            throw new InvalidOperationException(L.F("No se pudo generar la API: {0}", string.Join(" | ", why).Trim()));
        }
        return output;
    }

    /// <summary>
    /// Empaca una carpeta con la API compilada + un instalador en PowerShell para un
    /// servidor Windows propio.
    /// </summary>
    public static async Task<string> CreateServerZipAsync(string zipPath, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // A unique temp folder per call keeps concurrent runs apart. The finally block always
        // removes it, even on failure.
        var stage = Path.Combine(Path.GetTempPath(), "dravonix-paquete-" + Guid.NewGuid().ToString("N"));
        try
        {
            await PrepareAsync(Path.Combine(stage, "api"), progress, ct);
            // Written as UTF-8 with a BOM so Windows PowerShell reads accented text correctly.
            // Port 5261 matches LEAME and ApiUrl.
            await File.WriteAllTextAsync(Path.Combine(stage, "instalar-api.ps1"),
                Deployment.DeploymentScripts.ServerPackageInstaller(DeploymentScripts.DefaultPort),
                new System.Text.UTF8Encoding(true), ct);
            await File.WriteAllTextAsync(Path.Combine(stage, "LEAME.txt"),
                "API de Dravonix Biometrico para un servidor Windows propio.\r\n\r\n" +
                "1. Copie esta carpeta al servidor.\r\n" +
                "2. Abra PowerShell como administrador en la carpeta y ejecute: powershell -ExecutionPolicy Bypass -File .\\instalar-api.ps1\r\n" +
                "3. Escriba el servidor SQL, la base, el usuario y la contraseña (no se muestra ni se guarda en archivos).\r\n" +
                "4. Pruebe http://localhost:5261/api/v1/salud. Para internet publíquela con https y use esa dirección en la app móvil.\r\n", ct);

            progress?.Report(L.T("Comprimiendo el paquete…"));
            // CreateFromDirectory throws if the zip already exists.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            // Without the base directory, the api folder, the script and LEAME sit at the zip
            // root.
            ZipFile.CreateFromDirectory(stage, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            return zipPath;
        }
        finally
        {
            // Cleanup errors are swallowed so they do not replace the result or the original
            // exception.
            try { Directory.Delete(stage, true); } catch { }
        }
    }
}
