/*
 * Hosts the clock-facing HTTP endpoints on a slim Kestrel app and forwards each request to a
 * PushRequestHandler, returning the string it produces as UTF-8 plain text. StartAsync builds and
 * starts the app and only then stores it in _app, so IsRunning stays false if startup throws.
 * StopAsync clears _app before stopping, so repeated stops and DisposeAsync return early. Every
 * clock route answers 400 to a missing or blank SN before the handler is reached.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using CyriLin.Data.Automation;

namespace CyriLin.Service.Push;

/// <summary>
/// Servidor HTTP del protocolo PUSH (iclock): los relojes envían sus datos de
/// asistencia y los resultados de comandos, y el servidor les responde con los
/// comandos pendientes (<c>getrequest</c>).
/// <para>
/// Rutas servidas:
/// <c>GET /iclock/cdata</c> (handshake),
/// <c>POST /iclock/cdata?SN=&amp;table=</c> (datos del reloj),
/// <c>GET /iclock/getrequest?SN=</c> (envío de comandos),
/// <c>POST /iclock/devicecmd?SN=</c> (resultados de comandos).
/// </para>
/// </summary>
public sealed class PushServer : IAsyncDisposable
{
    /// <summary>
    /// One handler serves all routes for the life of this server, either injected or built from the
    /// database factory and log.
    /// </summary>
    private readonly PushRequestHandler _handler;
    private readonly SchedulerLog _log;
    /// <summary>
    /// Non-null only while the app is started; it is both the running flag and the guard against a
    /// double start or stop.
    /// </summary>
    private WebApplication? _app;

    /// <summary>Puerto realmente en escucha (0 si no está corriendo).</summary>
    public int Port { get; private set; }

    public bool IsRunning => _app != null;

    public PushServer(
        Microsoft.EntityFrameworkCore.IDbContextFactory<Data.CyriLinDbContext> dbFactory,
        SchedulerLog log,
        PushRequestHandler? handler = null)
    {
        _log = log;
        _handler = handler ?? new PushRequestHandler(dbFactory, log);
    }

    /// <summary>
    /// Escucha en todas las interfaces por defecto (<paramref name="address"/> nulo =
    /// <see cref="IPAddress.Any"/>): los relojes deben poder alcanzar la estación en su
    /// red. Pasar <see cref="IPAddress.Loopback"/> solo para pruebas locales.
    /// </summary>
    public async Task StartAsync(int port, IPAddress? address = null, CancellationToken ct = default)
    {
        // A second start on a running instance is ignored and keeps the original port and address.
        if (_app != null) return;
        var builder = WebApplication.CreateSlimBuilder();
        // Providers are cleared so the host writes no framework logging; the server reports
        // through SchedulerLog instead.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(address ?? IPAddress.Any, port);
            // Los relojes solo envían texto corto; un tope holgado evita tiradas gigantes.
            k.Limits.MaxRequestBodySize = 64 * 1024 * 1024;
        });
        var app = builder.Build();
        Map(app);
        await app.StartAsync(ct);
        _app = app;
        // Reads the port actually bound from the first listed URL, which differs from the argument
        // when port 0 lets Kestrel choose a free port; wildcard hosts are rewritten to localhost
        // before parsing, and the requested port is used if no URL is listed.
        Port = app.Urls.Select(u => new Uri(u.Replace("0.0.0.0", "localhost").Replace("[::]", "localhost")).Port)
            .DefaultIfEmpty(port).First();
        _log.Write($"PUSH: servidor iniciado en el puerto {Port}.");
    }

    public async Task StopAsync()
    {
        if (_app == null) return;
        var app = _app;
        _app = null;
        try { await app.StopAsync(); }
        finally { await app.DisposeAsync(); }
        _log.Write("PUSH: servidor detenido.");
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    private void Map(WebApplication app)
    {
        // Handshake del reloj.
        app.MapGet("/iclock/cdata", async (Microsoft.AspNetCore.Http.HttpContext c) =>
        {
            var sn = GetQueryValue(c, "SN");
            if (string.IsNullOrWhiteSpace(sn)) return Microsoft.AspNetCore.Http.Results.BadRequest("SN");
            // The handshake also passes the caller's IP and the remaining query parameters as a
            // single text line.
            return ToTextResult(await _handler.HandshakeAsync(sn, GetRemoteAddress(c), BuildQueryText(c), c.RequestAborted));
        });

        // Datos del reloj (ATTLOG, USERINFO, FACE, OPERLOG…).
        app.MapPost("/iclock/cdata", async (Microsoft.AspNetCore.Http.HttpContext c) =>
        {
            var sn = GetQueryValue(c, "SN");
            if (string.IsNullOrWhiteSpace(sn)) return Microsoft.AspNetCore.Http.Results.BadRequest("SN");
            var body = await ReadBodyAsync(c);
            // table and Stamp may be absent and then arrive as null; the whole body is read into
            // memory before the handler sees it.
            return ToTextResult(await _handler.ReceiveAsync(sn, GetQueryValue(c, "table"), GetQueryValue(c, "Stamp"), body,
                GetRemoteAddress(c), c.RequestAborted));
        });

        // El reloj pregunta si hay comandos pendientes.
        app.MapGet("/iclock/getrequest", async (Microsoft.AspNetCore.Http.HttpContext c) =>
        {
            var sn = GetQueryValue(c, "SN");
            if (string.IsNullOrWhiteSpace(sn)) return Microsoft.AspNetCore.Http.Results.BadRequest("SN");
            return ToTextResult(await _handler.GetRequestAsync(sn, GetRemoteAddress(c), GetQueryValue(c, "INFO"), c.RequestAborted));
        });

        // Resultados de los comandos enviados al reloj.
        app.MapPost("/iclock/devicecmd", async (Microsoft.AspNetCore.Http.HttpContext c) =>
        {
            var sn = GetQueryValue(c, "SN");
            if (string.IsNullOrWhiteSpace(sn)) return Microsoft.AspNetCore.Http.Results.BadRequest("SN");
            var body = await ReadBodyAsync(c);
            return ToTextResult(await _handler.CommandResultsAsync(sn, body, c.RequestAborted));
        });

        // Liveness replies that never reach the handler or the database.
        app.MapGet("/iclock/ping", () => ToTextResult("OK"));
        app.MapGet("/", () => ToTextResult("Dravonix Biometrico - servidor PUSH (iclock)"));
    }

    /// <summary>
    /// The key match ignores case, so sn=ABC counts as SN=ABC; a missing key gives an empty value
    /// set and thus null, and a repeated key gives only its first value.
    /// </summary>
    internal static string? GetQueryValue(Microsoft.AspNetCore.Http.HttpContext c, string key) =>
        c.Request.Query.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault();

    /// <summary>IP del emisor.</summary>
    internal static string GetRemoteAddress(Microsoft.AspNetCore.Http.HttpContext c) =>
        c.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";

    internal static async Task<string> ReadBodyAsync(Microsoft.AspNetCore.Http.HttpContext c)
    {
        // The body is decoded as UTF-8, ignoring any charset in the request's Content-Type.
        using var reader = new StreamReader(c.Request.Body, System.Text.Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    internal static Microsoft.AspNetCore.Http.IResult ToTextResult(string s) =>
        Microsoft.AspNetCore.Http.Results.Text(s, "text/plain", System.Text.Encoding.UTF8);

    /// <summary>Parámetros de la query, salvo SN, como texto (no incluye el cuerpo).</summary>
    internal static string BuildQueryText(Microsoft.AspNetCore.Http.HttpContext c) =>
        string.Join("; ", c.Request.Query.Where(kv => !kv.Key.Equals("SN", StringComparison.OrdinalIgnoreCase))
            .Select(kv => $"{kv.Key}={kv.Value}"));
}
