/*
 * Opens dialogs for the main window: the finger dialog for a template row, the employee edit
 * dialog, and the evidence dialog for a mobile punch. Each tap handler walks up the visual tree
 * from the tapped element to its DataGridRow and reads that row's DataContext. Employee editing
 * loads and saves through separate database contexts. After a confirmed save it refreshes the
 * employee list, then may remove the employee from clocks that were unticked.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Velopack;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Desktop.ViewModels;
using CyriLin.Enrollment.Services;
using CyriLin.Enrollment.Usb;

namespace CyriLin.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns silently when the window has no view model, the tap is outside a TemplateRow, or
    /// CreateFingerDialog returns null. This means no dialog opens for rows the enrollment service
    /// rejects.
    /// </summary>
    private async void OnTemplateDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        if ((e.Source as Avalonia.Visual)?.FindAncestorOfType<DataGridRow>()?.DataContext is not TemplateRow r) return;
        var fingerDialog = vm.Enrollment.CreateFingerDialog(r);
        if (fingerDialog == null) return;
        await new FingerDialog { DataContext = fingerDialog }.ShowDialog(this);
    }

    /// <summary>
    /// Opens a fresh context for loading and disposes it in finally, so it is released even if
    /// LoadAsync throws. The dialog then holds a save delegate rather than an open context.
    /// </summary>
    private async Task EditEmployeeAsync(string? userId)
    {
        if (_vm == null) return;
        var vm = _vm;
        var edit = new EmployeeEditViewModel();
        var ctx = await vm.Db.CreateDbContextAsync();
        try { await edit.LoadAsync(ctx, userId); } finally { await ctx.DisposeAsync(); }

        var dlg = new EmployeeEditDialog
        {
            DataContext = edit,
            SaveAsync = async () =>
            {
                // Each call to SaveAsync gets its own context. A retry after a failed save
                // therefore starts from a clean change tracker.
                var saveCtx = await vm.Db.CreateDbContextAsync();
                try { return await edit.SaveAsync(saveCtx); } finally { await saveCtx.DisposeAsync(); }
            }
        };
        // Only an explicit true continues. Closing the dialog (null) or returning false skips the
        // refresh and the clock removal.
        var saved = await dlg.ShowDialog<bool?>(this);
        if (saved != true) return;

        // The trimmed code is used both in the status text and as the key for clock removal.
        var code = edit.Code.Trim();
        await vm.Employees.AfterEditAsync(code, edit.IsNew
            ? L.F("Empleado {0} creado. Para el acceso a la app móvil selecciónelo y use \"Crear acceso móvil\".", code)
            : L.F("Empleado {0} actualizado.", code));

        // If devices were unticked on an existing employee, their prints
        // still sit on the clocks. Deleting them always goes through
        // explicit confirmation and reports per device whether it succeeded.
        if (edit.LeavingDevices.Count > 0)
        {
            var ctx2 = await vm.Db.CreateDbContextAsync();
            Dictionary<int, string> names;
            // Device ids missing from this dictionary are shown as "?" in the confirmation text.
            try { names = await ctx2.Devices.ToDictionaryAsync(d => d.Id, d => d.Name); }
            finally { await ctx2.DisposeAsync(); }
            var toNames = string.Join(", ", edit.LeavingDevices.Select(
                id => names.GetValueOrDefault(id, "?")));
            var ok = await ConfirmAsync(L.T("Quitar de relojes"),
                L.F("{0} empleado(s) ya no van a: {1}. ¿Borrarlos ahora de esos relojes? (sus huellas quedan guardadas en la app)",
                    1, toNames),
                L.T("Borrar de los relojes"));
            if (!ok)
            {
                vm.Status.Info(L.T("Asignación guardada. No se borró a nadie de los relojes."));
                return;
            }
            // The search refresh runs after either outcome. For example, with 3 leaving devices
            // where 1 fails, the status reads 2 succeeded and 1 did not respond.
            await vm.Status.RunAsync(async () =>
            {
                var report = await vm.Enrollment.RemoveFromDevicesAsync(
                    code, edit.LeavingDevices);
                if (report.AllSucceeded)
                    vm.Status.Info(L.F("Borrado de {0} reloj(es) correctamente.",
                        report.Devices.Count));
                else
                    vm.Status.Error(L.F(
                        "Borrado en {0} reloj(es); {1} no respondieron (vea la bitácora de enrolamiento).",
                        report.Devices.Count(d => d.Success),
                        report.Devices.Count(d => !d.Success)));
                await vm.Employees.SearchAsync();
            });
        }
    }

    private async void OnPunchDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_vm == null) return;
        // Non-mobile rows are ignored, since only mobile punches can have evidence.
        if ((e.Source as Avalonia.Visual)?.FindAncestorOfType<DataGridRow>()?.DataContext is not AttendanceRow r
            || !r.IsMobile) return;
        var ctx = await _vm.Db.CreateDbContextAsync();
        try
        {
            var evidence = await ctx.PunchEvidence.FirstOrDefaultAsync(x => x.AttendanceLogId == r.Id);
            // A mobile row without an evidence record opens nothing.
            if (evidence == null) return;
            // Site stays null when the evidence has no SiteId.
            var site = evidence.SiteId is { } sid ? await ctx.Sites.FindAsync(sid) : null;
            // The dialog is awaited inside the try, so the context is disposed only after the
            // dialog closes.
            await new MobilePunchDialog(new MobilePunchInfo(
                $"{r.UserId} — {r.Name}", r.Timestamp, r.State, evidence, site)
            ).ShowDialog(this);
        }
        finally { await ctx.DisposeAsync(); }
    }
}
