/*
 * Keeps at most one PushServer alive and brings it in line with the latest settings on each
 * ReconcileAsync call. The server is stopped when push is disabled or not allowed, and replaced
 * when the port changes. Calls are serialized by a one-slot semaphore, so overlapping
 * reconciliations cannot start two listeners. A failed start leaves no server and records the
 * message in LastError, so the next call tries again.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Data;
using CyriLin.Data.Automation;

namespace CyriLin.Service.Push;

/// <summary>
/// Posee el ciclo de vida de <see cref="PushServer"/>: los ajustes recién guardados
/// arrancan, paran o reinician el listener (puerto o habilitado nuevos) sin reiniciar
/// el proceso. Si no se puede iniciar, el error queda en <see cref="LastError"/> y se
/// reintenta en la siguiente reconciliación.
/// </summary>
public sealed class PushServerController : IAsyncDisposable
{
    private readonly IDbContextFactory<CyriLinDbContext> _dbFactory;
    private readonly SchedulerLog _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private PushServer? _server;
    /// <summary>
    /// Port the current server was started with; it is compared with the new settings to detect a
    /// port change.
    /// </summary>
    private int _port;

    public bool IsRunning => _server?.IsRunning ?? false;
    public int Port => _server?.Port ?? 0;
    public string? LastError { get; private set; }

    public PushServerController(IDbContextFactory<CyriLinDbContext> dbFactory, SchedulerLog log)
    {
        _dbFactory = dbFactory;
        _log = log;
    }

    public async Task ReconcileAsync(SchedulerSettings settings, bool allowed, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            bool want = allowed && settings.PushEnabled;
            // Out-of-range ports are clamped, so 0 becomes 1 and 70000 becomes 65535.
            int port = Math.Clamp(settings.PushPort, 1, 65535);
            if (_server != null && (!want || port != _port))
            {
                await _server.StopAsync();
                _server = null;
            }
            if (want && _server == null)
            {
                var s = new PushServer(_dbFactory, _log);
                try
                {
                    await s.StartAsync(port, ct: ct);
                    _server = s;
                    _port = port;
                    LastError = null;
                }
                catch (Exception ex)
                {
                    // The innermost exception's message is kept, and _server stays null, which is
                    // what makes the next reconciliation retry.
                    LastError = ex.GetBaseException().Message;
                    _log.Write($"PUSH: no se pudo iniciar en el puerto {port}: {LastError}");
                    await s.DisposeAsync();
                }
            }
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        if (_server != null) await _server.StopAsync();
        _server = null;
    }
}
