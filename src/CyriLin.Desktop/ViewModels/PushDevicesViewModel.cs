/*
 * Lists clock devices that report by PUSH or are waiting for approval, and lets the user approve
 * or reject the selected one or queue commands for it. Each action opens its own short-lived
 * context from the factory, saves its changes, then calls LoadAsync to rebuild Rows and restore
 * the selection by Id. Approve and Reject ask for confirmation through ConfirmAsync, run inside
 * status.RunAsync, write an audit entry from the status message and then raise DevicesChanged so
 * listeners can reload.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Security;
using CyriLin.Service.Push;
using System.Collections.ObjectModel;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Gestión de relojes que envían por PUSH: lista, aprobar, rechazar y comandos extra.</summary>
public partial class PushDevicesViewModel : ObservableObject
{
    readonly IDbContextFactory<CyriLinDbContext> db;
    readonly StatusViewModel status;

    public ObservableCollection<PushDeviceRow> Rows { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    private PushDeviceRow? _selected;
    [ObservableProperty] private string _summary = "";

    public bool HasSelection => Selected is not null;
    public Func<string, string, string, Task<bool>>? ConfirmAsync { get; set; }
    public event Func<Task>? DevicesChanged;

    public PushDevicesViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status)
    {
        this.db = db;
        this.status = status;
    }

    public async Task LoadAsync()
    {
        await using var ctx = await db.CreateDbContextAsync();
        // Keeps devices already on PUSH plus any device that is not approved but has been seen,
        // such as a TCP clock that has contacted by PUSH. Each row's pending count covers commands
        // that are Pending or Sent, and is computed in the same query.
        var list = await ctx.Devices.AsNoTracking()
            .Where(d => d.Protocol == DeviceProtocol.Push
                     || (d.PushStatus != PushApproval.Approved && d.LastSeenUtc != null))
            .OrderBy(d => d.PushStatus).ThenBy(d => d.Name)
            .Select(d => new PushDeviceRow(d.Id, d.Name, d.SerialNumber, d.Host, d.Protocol,
                d.PushStatus, d.LastSeenUtc,
                ctx.PushCommands.Count(c => c.DeviceId == d.Id
                    && (c.Status == PushCommandStatus.Pending || c.Status == PushCommandStatus.Sent)),
                d.PushInfo, d.PushOptions))
            .ToListAsync();

        // The Id is captured before Rows is cleared so the same device can be selected again
        // afterwards; if it is no longer listed, Selected becomes null.
        int? sel = Selected?.Id;
        Rows.Clear();
        foreach (var r in list) Rows.Add(r);
        Selected = Rows.FirstOrDefault(r => r.Id == sel);
        Summary = list.Count == 0
            ? L.T("Ningún reloj se ha conectado por PUSH todavía.")
            : L.F("{0} reloj(es) PUSH; {1} pendiente(s) de aprobar.", list.Count, list.Count(r => r.IsPending));
    }

    [RelayCommand] Task Refresh() => status.RunAsync(LoadAsync);

    [RelayCommand]
    async Task Approve()
    {
        var row = Selected;
        if (row is null) return;

        // Only TCP devices get this extra confirmation, because approving switches their protocol
        // to PUSH; other rows are approved without asking.
        if (row.Protocol == DeviceProtocol.Tcp)
        {
            var ok = await Ask(L.T("Aprobar reloj PUSH"),
                L.F("\"{0}\" hoy se descarga por TCP. Al aprobarlo pasará a enviar sus marcas por PUSH y la app dejará de conectarse a él. ¿Aprobar?",
                    row.Name), L.T("Aprobar"));
            if (!ok) return;
        }

        await status.RunAsync(async () =>
        {
            await using var ctx = await db.CreateDbContextAsync();
            // FirstAsync throws if the device was deleted after the list was loaded, and that
            // exception leaves this lambda into status.RunAsync.
            var d = await ctx.Devices.FirstAsync(x => x.Id == row.Id);
            d.Protocol = DeviceProtocol.Push;
            d.DriverId = "zkteco-push";
            d.PushStatus = PushApproval.Approved;
            d.IsActive = true;
            await ctx.SaveChangesAsync();

            // The INFO command is queued only after the approval has been saved, reusing the same
            // context.
            await PushCommandQueue.EnqueueAsync(ctx, d.Id, "INFO", L.T("Leer información"));
            await LoadAsync();
            status.Info(L.F("Reloj PUSH \"{0}\" aprobado. Sus marcas llegarán solas a la app.", d.Name));

            // The audit text is taken from status.Message, so status.Info must run first.
            await Audit.WriteAsync(db, "PushApprove", status.Message);
            // The handler is awaited so that listeners run before RunAsync completes.
            if (DevicesChanged is not null) await DevicesChanged();
        });
    }

    [RelayCommand]
    async Task Reject()
    {
        var row = Selected;
        if (row is null) return;

        if (!await Ask(L.T("Rechazar reloj PUSH"),
            L.F("¿Rechazar \"{0}\" ({1})? No se guardarán sus marcas ni recibirá comandos. Puede aprobarlo más tarde.",
                row.Name, row.Serial), L.T("Rechazar")))
            return;

        await status.RunAsync(async () =>
        {
            await using var ctx = await db.CreateDbContextAsync();
            var d = await ctx.Devices.FirstAsync(x => x.Id == row.Id);
            d.PushStatus = PushApproval.Rejected;
            // Only devices whose IsPush is true are deactivated; a TCP device that was merely seen
            // by PUSH stays active.
            if (d.IsPush) d.IsActive = false;
            await ctx.SaveChangesAsync();
            await LoadAsync();
            status.Info(L.F("Reloj PUSH \"{0}\" rechazado.", d.Name));
            await Audit.WriteAsync(db, "PushReject", status.Message);
            if (DevicesChanged is not null) await DevicesChanged();
        });
    }

    [RelayCommand]
    Task Check() => status.RunAsync(async () =>
    {
        var row = Selected;
        // The check runs inside RunAsync so the refusal is reported through status.Error. Commands
        // are queued only for an approved row whose protocol is PUSH, and no confirmation is
        // asked.
        if (row is null || row.IsPending || row.Protocol != DeviceProtocol.Push)
        {
            status.Error(L.T("Apruebe el reloj antes de enviarle comandos."));
            return;
        }
        await using var ctx = await db.CreateDbContextAsync();
        await PushCommandQueue.EnqueueAsync(ctx, row.Id, "CHECK", L.T("Pedir datos pendientes"));
        await PushCommandQueue.EnqueueAsync(ctx, row.Id, "INFO", L.T("Leer información"));
        await LoadAsync();
        status.Info(L.F("Comandos en cola para \"{0}\": se ejecutan en su próxima consulta.", row.Name));
    });

    /// <summary>
    /// With no ConfirmAsync handler set, Ask returns true, so actions go ahead without
    /// confirmation.
    /// </summary>
    Task<bool> Ask(string t, string m, string ok) =>
        ConfirmAsync?.Invoke(t, m, ok) ?? Task.FromResult(true);
}
