using System.Text;

namespace CyriLin.Data.Deployment;

/// <summary>Lo que necesita <see cref="DeploymentScripts.InstallLocalService"/>.</summary>
/// <param name="SourceFolder">Carpeta con el código publicado de la API (local o en red).</param>
/// <param name="SqlitePath">Ruta del archivo SQLite de la base, vista por la máquina del servidor.</param>
public sealed record LocalApiServiceOptions(string SourceFolder, string SqlitePath, int Port = DeploymentScripts.DefaultPort)
{
    /// <summary>Carpeta donde queda instalada la API.</summary>
    public string InstallFolder { get; init; } = DeploymentScripts.DefaultInstallFolder;
}

/// <summary>Lo que se necesita para empaquetar la API en MonsterASP (o cualquier hosting compartido).</summary>
public sealed record WebDeployOptions(string PublishUrl, string SiteName, string User)
{
    /// <summary>
    /// El servidor de despliegue al estilo msdeploy: acepta la URL pelada del panel o la forma
    /// completa con puerto y /msdeploy.axd y site=.
    /// </summary>
    public string ComputerName
    {
        get
        {
            // Trailing slashes are cut so that a full form ending in "/msdeploy.axd/" still gets
            // "?site=" right after the path.
            string u = PublishUrl.Trim().TrimEnd('/');
            // The Uri constructor below needs an absolute URI, so a bare host name from the panel
            // gets https assumed. Without a scheme it would throw UriFormatException.
            if (!u.Contains("://", StringComparison.Ordinal))
            {
                u = "https://" + u;
            }

            if (!u.Contains("msdeploy.axd", StringComparison.OrdinalIgnoreCase))
            {
                // A value that is still not a valid absolute URI throws here on every read of the
                // property, since nothing is cached.
                Uri parsed = new(u);
                int port = parsed.IsDefaultPort ? 8172 : parsed.Port;
                u = $"https://{parsed.Host}:{port}/msdeploy.axd";
            }

            if (!u.Contains("site=", StringComparison.OrdinalIgnoreCase))
            {
                // A site= already present is kept even if it names a different site than SiteName.
                // The separator depends on whether a query already exists, and the name is
                // percent-escaped, so "my site" becomes "my%20site".
                u += (u.Contains('?') ? "&" : "?") + "site=" + Uri.EscapeDataString(SiteName.Trim());
            }

            return u;
        }
    }
}

/// <summary>
/// Genera los scripts y comandos que instalan la API (app móvil) como servicio de Windows,
/// abren el firewall o la publican en un hosting con <c>msdeploy</c>.
/// </summary>
public static class DeploymentScripts
{
    /// <summary>Puerto por defecto de la API.</summary>
    public const int DefaultPort = 5261;

    /// <summary>Nombre del servicio de Windows para la API local.</summary>
    public const string ServiceName = "CyriLinApi";

    /// <summary>Nombre visible del servicio.</summary>
    public const string ServiceDisplayName = "Dravonix Biometrico - API (app movil)";

    /// <summary>Regla de firewall para un puerto dado.</summary>
    public static string FirewallRuleName(int port) => $"Dravonix Biometrico API {port}";

    /// <summary>Carpeta por defecto del servicio local.</summary>
    public static string DefaultInstallFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyriLin", "api");

    /// <summary>
    /// This is a single-quoted PowerShell literal: a quote is escaped by doubling it, and $ is not
    /// expanded. For example, C:\O'Neil$ becomes 'C:\O''Neil$'.
    /// </summary>
    private static string Q(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>
    /// The script opens a try block that only Footer closes, so every script built from Header must
    /// end with Footer. 'Stop' turns non-terminating errors into exceptions, so a failed step
    /// aborts the rest and still reaches the finally that stops the transcript. All scripts append
    /// to the same log file.
    /// </summary>
    private static StringBuilder Header(string title) => new StringBuilder()
        .AppendLine($"# {title} (generado por Dravonix Biometrico; se ejecuta como administrador)")
        .AppendLine("$ErrorActionPreference = 'Stop'")
        .AppendLine("$log = Join-Path $env:ProgramData 'CyriLin\\logs'")
        .AppendLine("New-Item -ItemType Directory -Force $log | Out-Null")
        .AppendLine("Start-Transcript -Append -Path (Join-Path $log 'modo-base-de-datos.log') | Out-Null")
        .AppendLine("try {");
    /// <summary>
    /// This closes the try opened by Header and stops the transcript even when a step throws.
    /// </summary>
    private static string Footer() => "} finally { Stop-Transcript | Out-Null }" + Environment.NewLine;

    /// <summary>Script que instala la API como servicio de Windows en la máquina local.</summary>
    public static string InstallLocalService(LocalApiServiceOptions o)
    {
        // The service binary path points into the same folder that robocopy fills.
        string exe = Path.Combine(o.InstallFolder, "CyriLin.Api.exe");
        // The key lives inside the mirrored folder, so robocopy /MIR would delete it on every
        // reinstall; the /XF jwt.key exclusion keeps the existing key, and a new one is generated
        // only when none exists yet. 48 random bytes give a 64-character Base64 text with no
        // padding.
        string keyFile = Path.Combine(o.InstallFolder, "jwt.key");
        // Each entry becomes one line of the service's Environment multi-string and is quoted by
        // Q. The double underscore is the .NET configuration section separator. HttpsRedirect is
        // off because the service listens only on plain http on every interface.
        string[] envVars =
        {
            $"ASPNETCORE_URLS=http://0.0.0.0:{o.Port}",
            "ASPNETCORE_ENVIRONMENT=Production",
            "DRAVONIX_API_Api__HttpsRedirect=false",
            "DRAVONIX_API_Database__Provider=Sqlite",
            "DRAVONIX_API_ConnectionStrings__Dravonix=Data Source=" + o.SqlitePath,
            "DRAVONIX_API_Jwt__KeyFile=" + keyFile,
        };
        // The order matters. The service is stopped first so the copy can replace loaded files. A
        // robocopy exit code below 8 means success. The Environment value is written before
        // Start-Service because the service reads it only when it starts. The failure actions
        // restart after 60 s, up to three times, with the count reset after 86400 s (one day).
        return Header("Instalar la API como servicio de Windows")
            .AppendLine($"  $svc = {Q(ServiceName)}; $dst = {Q(o.InstallFolder)}; $src = {Q(o.SourceFolder)}")
            .AppendLine("  if (Get-Service $svc -ErrorAction SilentlyContinue) { Stop-Service $svc -Force -ErrorAction SilentlyContinue; Start-Sleep 2 }")
            .AppendLine("  New-Item -ItemType Directory -Force $dst | Out-Null")
            .AppendLine("  robocopy $src $dst /MIR /XF jwt.key /R:3 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null")
            .AppendLine("  if ($LASTEXITCODE -ge 8) { throw \"No se pudo copiar la API (robocopy $LASTEXITCODE)\" }")
            .AppendLine($"  $key = {Q(keyFile)}")
            .AppendLine("  if (-not (Test-Path $key)) {")
            .AppendLine("    $b = New-Object byte[] 48; [Security.Cryptography.RandomNumberGenerator]::Create().GetBytes($b)")
            .AppendLine("    [IO.File]::WriteAllText($key, [Convert]::ToBase64String($b))")
            .AppendLine("  }")
            .AppendLine("  # La clave de los tokens solo la leen SYSTEM y los administradores.")
            .AppendLine("  icacls $key /inheritance:r /grant:r '*S-1-5-18:R' '*S-1-5-32-544:F' | Out-Null")
            .AppendLine($"  $exe = {Q(exe)}")
            .AppendLine("  if (-not (Get-Service $svc -ErrorAction SilentlyContinue)) {")
            .AppendLine("    New-Service -Name $svc -BinaryPathName ('\"' + $exe + '\"') -DisplayName " +
                        $"{Q(ServiceDisplayName)} -StartupType Automatic " +
                        "-Description 'API de Dravonix Biometrico para la app movil (red local).' | Out-Null")
            .AppendLine("  } else { sc.exe config $svc binPath= ('\"' + $exe + '\"') start= auto | Out-Null }")
            .AppendLine("  # Configuracion del servicio (variables de entorno del servicio; sin contrasenas).")
            .AppendLine("  $envVars = @(" + string.Join(", ", envVars.Select(Q)) + ")")
            .AppendLine("  New-ItemProperty -Path \"HKLM:\\SYSTEM\\CurrentControlSet\\Services\\$svc\" -Name Environment " +
                        "-PropertyType MultiString -Value $envVars -Force | Out-Null")
            .AppendLine("  sc.exe failure $svc reset= 86400 actions= restart/60000/restart/60000/restart/60000 | Out-Null")
            .AppendLine("  Start-Service $svc")
            .AppendLine($"  Write-Output \"Servicio $svc en marcha en el puerto {o.Port}.\"")
            .Append(Footer()).ToString();
    }

    /// <summary>Script que quita el servicio local (la base de datos no se toca).</summary>
    public static string RemoveLocalService(string? installFolder = null) => Header("Quitar el servicio de la API")
        .AppendLine($"  $svc = {Q(ServiceName)}; $dst = {Q(installFolder ?? DefaultInstallFolder)}")
        .AppendLine("  if (Get-Service $svc -ErrorAction SilentlyContinue) { Stop-Service $svc -Force -ErrorAction SilentlyContinue; Start-Sleep 2; sc.exe delete $svc | Out-Null }")
        .AppendLine("  if (Test-Path $dst) { Remove-Item -Recurse -Force $dst }")
        .AppendLine("  Write-Output 'Servicio quitado. La base de datos no se toco.'")
        .Append(Footer()).ToString();

    /// <summary>Regla de firewall que deja pasar la API solo por redes privadas.</summary>
    public static string AddFirewallRule(int port = DefaultPort) => Header("Abrir el puerto de la API en el firewall")
        .AppendLine($"  $rule = {Q(FirewallRuleName(port))}")
        .AppendLine("  Get-NetFirewallRule -DisplayName $rule -ErrorAction SilentlyContinue | Remove-NetFirewallRule")
        .AppendLine($"  New-NetFirewallRule -DisplayName $rule -Direction Inbound -Protocol TCP -LocalPort {port} " +
                    "-Profile Private -Action Allow | Out-Null")
        .AppendLine($"  Write-Output \"Regla creada: TCP {port}, solo redes privadas.\"")
        .Append(Footer()).ToString();

    /// <summary>Quita la regla del firewall que dejaba pasar la API.</summary>
    public static string RemoveFirewallRule(int port = DefaultPort) => Header("Quitar la regla del firewall")
        .AppendLine($"  Get-NetFirewallRule -DisplayName {Q(FirewallRuleName(port))} -ErrorAction SilentlyContinue | Remove-NetFirewallRule")
        .AppendLine("  Write-Output 'Regla quitada.'")
        .Append(Footer()).ToString();

    /// <summary>
    /// Instalador autónomo para entregar junto con el paquete de la API en un servidor que
    /// no tiene la herramienta: el operador escribe los datos de SQL al ejecutarlo.
    /// </summary>
    public static string ServerPackageInstaller(int port = DefaultPort) => new StringBuilder()
        .AppendLine("# Instala la API de Dravonix Biometrico como servicio de Windows en este servidor.")
        .AppendLine("# Uso (PowerShell como administrador, en la carpeta del paquete):  .\\instalar-api.ps1")
        .AppendLine("#Requires -RunAsAdministrator")
        .AppendLine($"param([int]$Puerto = {port}, [string]$Destino = (Join-Path $env:ProgramData 'CyriLin\\api'))")
        .AppendLine("$ErrorActionPreference = 'Stop'")
        .AppendLine($"$svc = {Q(ServiceName)}")
        .AppendLine("$servidor = Read-Host 'Servidor SQL (p. ej. sql8005.site4now.net)'")
        .AppendLine("$base = Read-Host 'Base de datos'")
        .AppendLine("$usuario = Read-Host 'Usuario de SQL'")
        .AppendLine("$sec = Read-Host 'Contrasena de SQL (no se muestra)' -AsSecureString")
        .AppendLine("$pwd = [Runtime.InteropServices.Marshal]::PtrToStringBSTR([Runtime.InteropServices.Marshal]::SecureStringToBSTR($sec))")
        .AppendLine("$cs = \"Server=$servidor;Database=$base;User Id=$usuario;Password=$pwd;TrustServerCertificate=True;Encrypt=True\"")
        .AppendLine("if (Get-Service $svc -ErrorAction SilentlyContinue) { Stop-Service $svc -Force -ErrorAction SilentlyContinue; Start-Sleep 2 }")
        .AppendLine("New-Item -ItemType Directory -Force $Destino | Out-Null")
        .AppendLine("robocopy (Join-Path $PSScriptRoot 'api') $Destino /MIR /XF jwt.key /R:3 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null")
        .AppendLine("$key = Join-Path $Destino 'jwt.key'")
        .AppendLine("if (-not (Test-Path $key)) { $b = New-Object byte[] 48; [Security.Cryptography.RandomNumberGenerator]::Create().GetBytes($b); [IO.File]::WriteAllText($key, [Convert]::ToBase64String($b)) }")
        .AppendLine("icacls $key /inheritance:r /grant:r '*S-1-5-18:R' '*S-1-5-32-544:F' | Out-Null")
        .AppendLine("$exe = Join-Path $Destino 'CyriLin.Api.exe'")
        .AppendLine($"if (-not (Get-Service $svc -ErrorAction SilentlyContinue)) {{ New-Service -Name $svc -BinaryPathName ('\"' + $exe + '\"') -DisplayName {Q(ServiceDisplayName)} -StartupType Automatic | Out-Null }}")
        .AppendLine("$envVars = @(\"ASPNETCORE_URLS=http://0.0.0.0:$Puerto\", 'ASPNETCORE_ENVIRONMENT=Production', 'DRAVONIX_API_Api__HttpsRedirect=false',")
        .AppendLine("  'DRAVONIX_API_Database__Provider=SqlServer', \"DRAVONIX_API_ConnectionStrings__Dravonix=$cs\", \"DRAVONIX_API_Jwt__KeyFile=$key\")")
        .AppendLine("# La configuracion del servicio solo la leen los administradores (registro de servicios de Windows).")
        .AppendLine("New-ItemProperty -Path \"HKLM:\\SYSTEM\\CurrentControlSet\\Services\\$svc\" -Name Environment -PropertyType MultiString -Value $envVars -Force | Out-Null")
        .AppendLine("$acl = Get-Acl \"HKLM:\\SYSTEM\\CurrentControlSet\\Services\\$svc\"; $acl.SetSecurityDescriptorSddlForm('D:P(A;CI;KA;;;SY)(A;CI;KA;;;BA)', 'Access'); Set-Acl \"HKLM:\\SYSTEM\\CurrentControlSet\\Services\\$svc\" $acl")
        .AppendLine("$pwd = $null; $cs = $null")
        .AppendLine("sc.exe failure $svc reset= 86400 actions= restart/60000/restart/60000/restart/60000 | Out-Null")
        .AppendLine("Start-Service $svc")
        .AppendLine("$rule = \"Dravonix Biometrico API $Puerto\"")
        .AppendLine("Get-NetFirewallRule -DisplayName $rule -ErrorAction SilentlyContinue | Remove-NetFirewallRule")
        .AppendLine("New-NetFirewallRule -DisplayName $rule -Direction Inbound -Protocol TCP -LocalPort $Puerto -Action Allow | Out-Null")
        .AppendLine("Write-Output \"Listo: la API corre como servicio en el puerto $Puerto. Pruebe http://localhost:$Puerto/api/v1/salud\"")
        .AppendLine("Write-Output 'Para internet, publique este puerto con https (IIS, un proxy o el router) y use esa direccion en la app movil.'")
        .ToString();

    /// <summary>
    /// Archivo <c>web.config</c> que hace que IIS corra la API con su cadena SQL y la clave
    /// JWT (variables de entorno del servicio web).
    /// </summary>
    public static string WebConfig(string sqlConnectionString, string jwtKey)
    {
        // SecurityElement.Escape turns &, <, >, " and ' into XML entities, so a connection string
        // such as "Password=a&b" becomes "Password=a&amp;b" and stays inside the attribute.
        static string Attr(string value) => System.Security.SecurityElement.Escape(value);
        // The raw literal drops the indentation up to the column of the closing quotes, so the XML
        // starts at column 0. Migrations are turned off for this host.
        return $"""
            <?xml version="1.0" encoding="utf-8"?>
            <configuration>
              <location path="." inheritInChildApplications="false">
                <system.webServer>
                  <handlers>
                    <add name="aspNetCore" path="*" verb="*" modules="AspNetCoreModuleV2" resourceType="Unspecified" />
                  </handlers>
                  <aspNetCore processPath=".\CyriLin.Api.exe" stdoutLogEnabled="false" hostingModel="inprocess">
                    <environmentVariables>
                      <environmentVariable name="ASPNETCORE_ENVIRONMENT" value="Production" />
                      <environmentVariable name="DRAVONIX_API_Database__Provider" value="SqlServer" />
                      <environmentVariable name="DRAVONIX_API_Database__ApplyMigrations" value="false" />
                      <environmentVariable name="DRAVONIX_API_ConnectionStrings__Dravonix" value="{Attr(sqlConnectionString)}" />
                      <environmentVariable name="DRAVONIX_API_Jwt__Key" value="{Attr(jwtKey)}" />
                    </environmentVariables>
                  </aspNetCore>
                </system.webServer>
              </location>
            </configuration>
            """;
    }

    /// <summary>
    /// Argumentos de <c>msdeploy.exe</c> para publicar la API en un sitio MonsterASP.
    /// <paramref name="mask"/> produce la misma línea sin contraseña (la que se guarda en la
    /// bitácora). <c>AppOffline</c> detiene el sitio durante la copia y <c>DoNotDeleteRule</c>
    /// no borra archivos del servidor.
    /// </summary>
    public static string WebDeployArguments(WebDeployOptions o, string contentFolder, string password, bool mask)
        => "-verb:sync " +
           $"-source:contentPath=\"{contentFolder}\" " +
           $"-dest:contentPath=\"{o.SiteName.Trim()}\",ComputerName=\"{o.ComputerName}\"," +
           $"UserName=\"{o.User.Trim()}\",Password=\"{(mask ? "****" : password)}\",AuthType=\"Basic\" " +
           "-enableRule:AppOffline -enableRule:DoNotDeleteRule -retryAttempts:3";

    /// <summary>Ruta de <c>msdeploy.exe</c> si está instalada en la máquina.</summary>
    public static string? FindMsDeploy() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
    }
        .Select(d => Path.Combine(d, "IIS", "Microsoft Web Deploy V3", "msdeploy.exe"))
        .FirstOrDefault(File.Exists);

    /// <summary>
    /// Copia de <paramref name="text"/> sin las <paramref name="secrets"/>.
    /// </summary>
    public static string Redact(string text, params string[] secrets)
    {
        // Secrets are replaced in the order given. A secret that contains an earlier one no longer
        // matches once that earlier one has been masked.
        foreach (string s in secrets)
        {
            // Null or empty entries are skipped, because string.Replace throws ArgumentException
            // on an empty search string.
            if (!string.IsNullOrEmpty(s))
            {
                // The match is ordinal and case-sensitive, so only the exact spelling of a secret
                // is masked.
                text = text.Replace(s, "****", StringComparison.Ordinal);
            }
        }

        return text;
    }
}
