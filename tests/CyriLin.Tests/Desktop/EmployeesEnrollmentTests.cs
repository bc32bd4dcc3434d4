/*
 * Drives the Empleados and Enrolamiento pages against a fresh SQLite database and, where a clock
 * is needed, a ZkClockServer started inside the test. ShellAsync migrates, saves the given seed
 * rows in one SaveChanges, builds a licensed admin shell and loads the Enrolamiento page. The
 * tests cover the one-card-per-person rule on both pages, reading a card held to the clock,
 * pushing a user and a fingerprint template to the clock and pulling them back, a CSV import with
 * a preview, and USB enrolment of three captures into one template. Each test ends with
 * shell.Shutdown.
 */
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Desktop.ViewModels;
using CyriLin.Desktop.Views;
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Data;
using CyriLin.Enrollment.Usb;
using CyriLin.Tests.Data;
using Microsoft.EntityFrameworkCore;
using ZkClock;

namespace CyriLin.Tests.Desktop;

/// <summary>The Empleados and Enrolamiento pages through the view models the shell builds, over a new SQLite
/// file and the stand-in clock; the licence is opened for the test only and put back afterwards.</summary>
[Collection("Desktop")]
public sealed class EmployeesEnrollmentTests : DesktopTest
{
    /// <summary>The shell as App builds it after login (licence opened for the test) over a migrated database
    /// holding <paramref name="rows"/>, with the Enrolamiento page loaded.</summary>
    private async Task<MainWindowViewModel> ShellAsync(params object[] rows)
    {
        // Seed rows can be of mixed entity types; AddRange(object[]) lets one call take a device,
        // employees and templates together.
        await MigrateAsync();
        await using (var ctx = await _db.CreateDbContextAsync())
        {
            ctx.AddRange(rows);
            await ctx.SaveChangesAsync();
        }
        var shell = NewShell(Admin);
        await shell.Enrollment.LoadAsync();
        return shell;
    }

    [Fact]
    public Task A_card_another_employee_owns_is_refused_on_both_pages() => Session.Dispatch(async () =>
    {
        var shell = await ShellAsync(new Employee { UserId = "1001", Name = "Ana Peña", CardNumber = "4455" });
        // Both pages must produce this exact text, built from the card, the owner's code and the
        // owner's name.
        var refused = L.F("La tarjeta {0} ya es de {1} — {2}. Cada tarjeta debe ser de una sola persona.", "4455", "1001", "Ana Peña");

        // Empleados > Nuevo empleado: the dialog's save, as MainWindow wires it.
        var edit = new EmployeeEditViewModel();
        // The dialog loads and saves with separate contexts, as MainWindow wires it; LoadAsync
        // with null prepares a new employee.
        await using (var ctx = await _db.CreateDbContextAsync()) await edit.LoadAsync(ctx, null);
        (edit.Code, edit.Name, edit.Card) = ("1002", "Beto Ruiz", "4455");
        // SaveAsync returns false on refusal and leaves the reason in Error instead of throwing.
        await using (var ctx = await _db.CreateDbContextAsync()) Assert.False(await edit.SaveAsync(ctx));
        Assert.Equal(refused, edit.Error);

        // Enrolamiento > Nuevo + Guardar.
        var page = shell.Enrollment;
        await page.NewEmployeeCommand.ExecuteAsync(null);
        (page.NewUserId, page.NewName, page.NewCard) = ("1002", "Beto Ruiz", " 4455 ");
        await page.SaveEmployeeCommand.ExecuteAsync(null);
        Assert.Equal((true, refused), (shell.Status.IsError, shell.Status.Message));

        // Neither page saved the new employee.
        await using (var ctx = await _db.CreateDbContextAsync()) Assert.False(await ctx.Employees.AnyAsync(e => e.UserId == "1002"));
        shell.Shutdown();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task The_card_held_to_the_clock_fills_the_card_field_and_another_owner_is_named() => Session.Dispatch(async () =>
    {
        // The clock server is scripted to report card 4455 when the page asks it to read a card.
        using var clock = ZkClockServer.Start("card|4455");
        var shell = await ShellAsync(TestDb.Entrada(clock.Port), new Employee { UserId = "1001", Name = "Ana Peña", CardNumber = "4455" });
        var page = shell.Enrollment;
        await page.NewEmployeeCommand.ExecuteAsync(null);
        page.NewUserId = "1002";

        await page.ReadCardCommand.ExecuteAsync(null);
        // The card read is kept in the field even though it belongs to someone else; the status
        // reports the owner as an error.
        Assert.Equal("4455", page.NewCard);
        Assert.Equal((true, L.F("Tarjeta {0} leída, pero ya es de {1} — {2}. No se puede repetir.", "4455", "1001", "Ana Peña")),
            (shell.Status.IsError, shell.Status.Message));
        shell.Shutdown();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task Push_then_pull_round_trips_the_user_and_the_template_through_the_clock() => Session.Dispatch(async () =>
    {
        // An empty script starts a clock with no users, so everything it holds afterwards came
        // from the push.
        using var clock = ZkClockServer.Start("");
        // Ninety-six bytes with i * 7 wrapping at 256 (i = 37 gives 259, stored as 3), so the
        // round trip compares a non-trivial pattern.
        var finger = Enumerable.Range(0, 96).Select(i => (byte)(i * 7)).ToArray();
        var shell = await ShellAsync(TestDb.Entrada(clock.Port), new Employee { UserId = "1001", Name = "Ana Peña", CardNumber = "4455" },
            new StoredTemplate { UserId = "1001", Type = BiometricType.Fingerprint, Index = 6, Format = "zkteco/finger", Data = finger });
        var page = shell.Enrollment;
        // On the page, whose grid drops its selection when the list is refilled after the push.
        var window = new MainWindow { DataContext = shell };
        window.Show();
        shell.GoToPageCommand.Execute("enrolamiento");
        page.Selected = page.Employees.Single();

        await page.PushCommand.ExecuteAsync(null);
        // After the push the same employee stays selected and its single template, at finger index
        // 6, is still listed.
        Assert.Equal(("1001", 6), (page.Selected?.UserId, Assert.Single(page.Templates).Index));
        var user = Assert.Single(clock.Users);
        // The card travels to the clock as a number, 4455 unsigned, not as the text stored in the
        // app.
        Assert.Equal(("1001", "Ana Peña", 4455u), (user.UserId, user.Name, user.Card));
        Assert.Equal(finger, Assert.Single(clock.Fingers).Template);

        // The app forgets them; pulling from the clock brings both back.
        await using (var ctx = await _db.CreateDbContextAsync())
        {
            // Templates and device users are removed before employees, so no row is left pointing
            // at a deleted employee.
            await ctx.Set<StoredTemplate>().ExecuteDeleteAsync();
            await ctx.DeviceUsers.ExecuteDeleteAsync();
            await ctx.Employees.ExecuteDeleteAsync();
        }
        // Search re-reads the database, so the page confirms the employee is gone before pulling.
        await page.SearchCommand.ExecuteAsync(null);
        Assert.Empty(page.Employees);
        await page.PullCommand.ExecuteAsync(null);

        var back = Assert.Single(page.Employees);
        // Pull recreates the employee with its card and one finger, and the template bytes match
        // what was pushed.
        Assert.Equal(("1001", "Ana Peña", "4455", 1), (back.UserId, back.Name, back.Card, back.Fingers));
        await using (var ctx = await _db.CreateDbContextAsync())
            Assert.Equal(finger, (await ctx.Set<StoredTemplate>().SingleAsync(t => t.UserId == "1001" && t.Index == 6)).Data);
        shell.Shutdown();
        window.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task The_import_preview_marks_the_bad_row_and_after_reloading_applying_saves_and_pushes_the_rest() => Session.Dispatch(async () =>
    {
        using var clock = ZkClockServer.Start("");
        var shell = await ShellAsync(TestDb.Entrada(clock.Port), new Employee { UserId = "1001", Name = "Ana Peña", CardNumber = "4455" });
        var page = shell.Enrollment;
        var file = Path.Combine(_dir, "empleados.csv");
        const string header = "Código,Nombre,Tarjeta,Contraseña,Privilegio,Departamento,Cargo,Relojes,Grupos\n";
        const string good = "2001,Carla Díaz,,,,Ventas,,,\n2002,Darío Gómez,9999,1234,Supervisor,Ventas,Jefe,,\n";
        // Opens the file anew on every call, because each preview consumes and disposes its
        // stream.
        async Task<ImportPreviewViewModel> PreviewAsync()
        {
            await using var stream = File.OpenRead(file);
            return await page.PreviewImportAsync(stream, file);
        }

        await File.WriteAllTextAsync(file, header + good + "2003,Elena Mora,4455,,,,,,\n");
        var preview = await PreviewAsync();
        // Two new rows, one error; one wrong row makes the whole preview invalid.
        Assert.Equal((2, 1, false), (preview.NewCount, preview.ErrorCount, preview.IsValid));
        var bad = Assert.Single(preview.Rows, r => r.IsError);
        Assert.Equal((4, L.F("La tarjeta ya es del empleado {0}.", "1001")), (bad.Line, bad.Detail));

        // The dialog offers only Reload while a row is wrong: the user drops it from the file and reloads.
        await File.WriteAllTextAsync(file, header + good);
        preview = await PreviewAsync();
        Assert.True(preview.IsValid);
        // Applying saves the rows and pushes them to the active clock of the database.
        await page.ApplyImportAsync(preview);

        await using (var ctx = await _db.CreateDbContextAsync())
        {
            var saved = await ctx.Employees.Include(e => e.Department).Include(e => e.Position).OrderBy(e => e.UserId).ToListAsync();
            Assert.Equal(["1001", "2001", "2002"], saved.Select(e => e.UserId));
            // "Supervisor" in the Privilege column becomes UserPrivilege.Manager, and the
            // department and position are linked by the names in the file.
            Assert.Equal(("Darío Gómez", "9999", "1234", UserPrivilege.Manager, "Ventas", "Jefe"),
                (saved[2].Name, saved[2].CardNumber, saved[2].Password, saved[2].Privilege, saved[2].Department?.Name, saved[2].Position?.Name));
        }
        // Only the imported employees are pushed to the clock; 1001, which was seeded, is not
        // sent.
        Assert.Equal(["2001", "2002"], clock.Users.Select(u => u.UserId).Order());
        shell.Shutdown();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task The_usb_reader_enrolls_three_captures_into_one_template_saved_for_the_employee() => Session.Dispatch(async () =>
    {
        var shell = await ShellAsync(new Employee { UserId = "1001", Name = "Ana Peña" });
        var page = shell.Enrollment;
        page.Selected = page.Employees.Single();
        // The finger index chosen on the page is the index the stored template gets.
        page.FingerIndex = 3;

        // Huella con lector USB… as MainWindow opens it: the project's scanner over the reader's SDK (stand-in).
        var usb = page.CreateUsbEnroll(() => new ZkFingerSdkScanner())!;
        await usb.StartCommand.ExecuteAsync(null);

        // Done is true after the third sample. The message is shown if it fails, so a scanner
        // error is visible in the output.
        Assert.True(usb.Done, usb.Message);
        Assert.Equal((3, false), (usb.Sample, usb.IsError));
        await using (var ctx = await _db.CreateDbContextAsync())
        {
            var stored = await ctx.Set<StoredTemplate>().SingleAsync();
            Assert.Equal(("1001", BiometricType.Fingerprint, 3, "zkteco/finger"), (stored.UserId, stored.Type, stored.Index, stored.Format));
            using var scanner = new ZkFingerSdkScanner();
            // A fresh capture must match the stored merged template with a positive score, which
            // shows the stored data is a usable template and not a single raw sample.
            Assert.True(scanner.Match(stored.Data, (await scanner.CaptureAsync(default))!) > 0);
        }
        // The page's counts refresh after the save: one finger for the employee and one template
        // listed at index 3.
        Assert.Equal(1, Assert.Single(page.Employees).Fingers);
        Assert.Equal(3, Assert.Single(page.Templates).Index);
        shell.Shutdown();
        return true;
    }, CancellationToken.None);
}
