using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Data;

namespace CyriLin.Service.Push;

/// <summary>
/// Cola de comandos para un reloj ADMS. Acá no se habla el protocolo: se encola, y
/// cuando el reloj vuelve a preguntar (getrequest) el comando sale en el cuerpo de la
/// respuesta y el reloj contesta ?ID=…&Return=…
/// </summary>
public static class PushCommandQueue
{
    public static async Task<PushCommand> EnqueueAsync(CyriLinDbContext db,
        int deviceId, string command, string? description, CancellationToken ct = default)
    {
        // Saved at once, so the command is already in the database when the clock next polls.
        var c = new PushCommand { DeviceId = deviceId, Command = command,
                                  Description = description, Status = PushCommandStatus.Pending };
        db.PushCommands.Add(c);
        await db.SaveChangesAsync(ct);
        return c;
    }

    public static Task<int> PendingCountAsync(CyriLinDbContext db, int deviceId,
        CancellationToken ct = default)
        => db.PushCommands.CountAsync(c => c.DeviceId == deviceId
                && (c.Status == PushCommandStatus.Pending || c.Status == PushCommandStatus.Sent), ct);
}
