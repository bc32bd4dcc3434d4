/*
 * Drives the schedule and site pages through their view models against a freshly migrated test
 * database, and checks both the rows the view models show and what a new DbContext reads back.
 * Each test seeds two employees, one of them in a department. It then opens SchedulesViewModel and
 * works its sections (shifts, rotations, assignments, holidays, absences, rules, authorizations,
 * departments) through their commands, the same way the window's buttons would. Refused saves are
 * detected through the shared StatusViewModel, whose IsError and Message carry the outcome. Every
 * test body runs inside Session.Dispatch and hands back true as its result.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Mobile;
using CyriLin.Data.Reports;
using CyriLin.Desktop.ViewModels;
using CyriLin.Tests.Data;
using static CyriLin.Tests.Desktop.DesktopTest;

namespace CyriLin.Tests.Desktop;

/// <summary>Horarios and Sitios through their view models, built as MainWindowViewModel builds them
/// (no confirmation wired: every question counts as accepted). These pages have no licence check.</summary>
[Collection("Desktop")]
public sealed class SchedulesTests
{
    /// <summary>A migrated database with Ana (101) in Ventas and Luis (102) without a department.</summary>
    private static async Task<IDbContextFactory<CyriLinDbContext>> SeedAsync()
    {
        var db = await TestDb.NewAsync();
        await using var ctx = await db.CreateDbContextAsync();
        var ventas = new Department { Name = "Ventas", IsActive = true };
        ctx.AddRange(ventas, new Employee { UserId = "102", Name = "Luis Gómez", IsActive = true });
        // This save runs before employee 101 is added so that ventas.Id already holds its
        // generated key when the new employee refers to it through DepartmentId.
        await ctx.SaveChangesAsync();
        ctx.Employees.Add(new Employee { UserId = "101", Name = "Ana Pérez", IsActive = true, DepartmentId = ventas.Id });
        await ctx.SaveChangesAsync();
        return db;
    }

    /// <summary>
    /// Builds the page the way the main window would: a seeded database, a fresh status, and an
    /// awaited LoadAsync, so every section's lists are filled before a test issues commands. The
    /// factory is returned as well, so tests can check stored state with their own contexts.
    /// </summary>
    private static async Task<(SchedulesViewModel Vm, StatusViewModel Status, IDbContextFactory<CyriLinDbContext> Db)> OpenAsync()
    {
        var db = await SeedAsync();
        var status = new StatusViewModel();
        var vm = new SchedulesViewModel(db, status);
        await vm.LoadAsync();
        return (vm, status, db);
    }

    [Fact]
    public Task A_shift_that_ends_before_it_starts_is_saved_only_when_it_crosses_midnight() => Session.Dispatch(async () =>
    {
        var (vm, status, _) = await OpenAsync();
        vm.Shifts.NewCommand.Execute(null);
        // Start "2200" and End "6" are typed as the form accepts them; the saved row below shows
        // them read as 22:00 and 06:00.
        var e = vm.Shifts.Editor;
        (e.Name, e.Start, e.End, e.Monday, e.BreakMinutes) = ("Noche", "2200", "6", true, 60);
        // The editor sets CrossesMidnight on its own once the end is earlier than the start. The
        // test then clears the flag to show that saving is refused, the error names "Cruza
        // medianoche", and no row is added.
        Assert.True(e.CrossesMidnight);
        e.CrossesMidnight = false;
        await vm.Shifts.SaveCommand.ExecuteAsync(null);
        Assert.True(status.IsError);
        Assert.Contains("Cruza medianoche", status.Message);
        Assert.Empty(vm.Shifts.Rows);

        // With the flag set again, the same editor saves. The row shows the hours with the
        // next-day marker, the 60-minute fixed break, and the colour chosen through
        // PickColorCommand.
        e.CrossesMidnight = true;
        vm.Shifts.PickColorCommand.Execute("#EF4444");
        await vm.Shifts.SaveCommand.ExecuteAsync(null);
        var row = Assert.Single(vm.Shifts.Rows);
        // Saved with the lunch break the form shows for a new shift.
        Assert.Equal(("22:00 – 06:00 " + L.T("(+1 día)"), L.F("{0} min fijo", 60), "#EF4444"), (row.Hours, row.Break, row.Color));
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task A_rotation_assigned_to_an_employee_shows_its_days_in_the_preview() => Session.Dispatch(async () =>
    {
        var (vm, status, _) = await OpenAsync();
        // CreateSuggestedCommand adds three stock shifts, one of them named starting with the
        // localized "Nocturno", which the rotation slot picks below.
        await vm.Shifts.CreateSuggestedCommand.ExecuteAsync(null);
        Assert.Equal(3, vm.Shifts.Rows.Count);

        // A day of the night shift, then a day of rest, from today.
        var r = vm.Rotations;
        // The rotation counts in days and starts today. Only slot 0 is given a shift; the preview
        // shows the following day as Descanso, so the cycle is two days long.
        r.NewCommand.Execute(null);
        (r.Name, r.Unit, r.StartDate) = ("Noche y descanso", UnitOption.All.Single(u => u.Unit == RotationUnit.Days), DateTime.Today);
        r.Slots[0].Shift = r.Slots[0].Options.Single(o => o.Name.StartsWith(L.T("Nocturno")));
        await r.SaveCommand.ExecuteAsync(null);
        Assert.Single(r.Rows);

        var a = vm.Assignments;
        a.NewCommand.Execute(null);
        // The employee is found by name search, and "Ana" matches only employee 101.
        // IsRotationSource makes the assignment follow a rotation, and Assert.Single confirms the
        // saved rotation is the only one offered.
        a.EmployeeSearch = "Ana";
        a.IsRotationSource = true;
        a.Rotation = Assert.Single(a.Rotations);
        await a.SaveCommand.ExecuteAsync(null);
        Assert.False(status.IsError, status.Message);
        Assert.Single(a.Rows);
        // The preview covers 14 days from the rotation start. With a two-day cycle, even indexes
        // fall on the night shift and odd ones on rest: day 0 is Nocturno, day 1 is Descanso, and
        // day 13 is Descanso.
        Assert.Equal(14, a.Preview.Count);
        for (var i = 0; i < 14; i++)
            Assert.Contains(i % 2 == 0 ? L.T("Nocturno") : L.T("Descanso"), a.Preview[i]);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task Holidays_of_a_year_an_absence_and_a_rule_are_stored() => Session.Dispatch(async () =>
    {
        var (vm, status, db) = await OpenAsync();
        vm.Holidays.Year = 2028;
        await vm.Holidays.AddYearCommand.ExecuteAsync(null);
        // Running AddYearCommand a second time for the same year still leaves 11 rows, so a year's
        // holidays are not added twice.
        await vm.Holidays.AddYearCommand.ExecuteAsync(null);
        Assert.Equal(11, vm.Holidays.Rows.Count);
        Assert.Contains(vm.Holidays.Rows, h => h.Date == new DateOnly(2028, 4, 14)); // Viernes Santo
        Assert.Contains(2028, vm.Holidays.Years);

        var ab = vm.Absences;
        // The absence employee can also be found by code; "102" selects the employee without a
        // department.
        ab.EmployeeSearch = "102";
        (ab.Type, ab.From, ab.To) = (AbsenceTypeOption.All.Single(t => t.Type == AbsenceType.Vacation), DateTime.Today, DateTime.Today.AddDays(2));
        await ab.SaveCommand.ExecuteAsync(null);
        // From today to today plus two counts both ends, which gives 3 days.
        Assert.Equal(3, Assert.Single(ab.Rows).Days);
        ab.NewCommand.Execute(null);
        await ab.SaveCommand.ExecuteAsync(null); // today again: overlaps the first one
        // An absence that overlaps an existing one for the same employee is refused: the status
        // reports an error and the list keeps its single row.
        Assert.True(status.IsError);
        Assert.Single(ab.Rows);

        vm.Rules.DefaultTolerance = 5;
        await vm.Rules.SaveCommand.ExecuteAsync(null);
        // Saving the rules also updates the shift section's default tolerance in the same view
        // model. A new view model loading 5 shows the value was written to the database.
        Assert.Equal(5, vm.Shifts.DefaultTolerance);
        var reopened = new SchedulesViewModel(db, status);
        await reopened.LoadAsync();
        Assert.Equal(5, reopened.Rules.DefaultTolerance);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task Authorizing_a_late_arrival_takes_it_out_of_the_totals() => Session.Dispatch(async () =>
    {
        var (vm, _, db) = await OpenAsync();
        var day = new DateOnly(2026, 12, 9);
        await using (var ctx = await db.CreateDbContextAsync())
        {
            // The shift runs 08:00–17:00 with a 10-minute late tolerance every day. The 08:25
            // punch is 25 minutes after the start, beyond the tolerance, so the report counts one
            // late arrival.
            var shift = new ShiftTemplate { Name = "Diurno", Start = new(8, 0), End = new(17, 0), LateToleranceMinutes = 10, Days = WorkDays.All };
            var device = TestDb.Entrada();
            ctx.AddRange(shift, device);
            await ctx.SaveChangesAsync();
            ctx.ScheduleAssignments.Add(new ScheduleAssignment { EmployeeId = "101", ShiftTemplateId = shift.Id, From = day });
            foreach (var t in new TimeOnly[] { new(8, 25), new(17, 0) })
                ctx.AttendanceLogs.Add(new AttendanceLog { DeviceId = device.Id, UserId = "101", Timestamp = day.ToDateTime(t), VerifyMode = VerifyMode.Fingerprint });
            await ctx.SaveChangesAsync();
        }
        // Runs the inconsistency report for that single day on a new context each time, so it sees
        // whatever the authorization command has saved.
        async Task<int> LateCountAsync()
        {
            await using var ctx = await db.CreateDbContextAsync();
            return (await InconsistencyReports.RunAsync(ctx, day, day)).Employees.Single(e => e.EmployeeId == "101").Totals.LateCount;
        }
        Assert.Equal(1, await LateCountAsync());

        // From and To are both midnight of the same day, which limits the search to one day.
        var au = vm.Authorizations;
        (au.From, au.To) = (day.ToDateTime(TimeOnly.MinValue), day.ToDateTime(TimeOnly.MinValue));
        await au.SearchCommand.ExecuteAsync(null);
        // Only the late-arrival row is selected, and the reason is the first one whose AppliesTo
        // includes Late.
        Assert.Single(au.Rows, r => r.Item.Type == InconsistencyType.Late).IsSelected = true;
        au.Reason = au.Reasons.First(r => r.Reason.AppliesTo.Has(InconsistencyType.Late));
        await au.AuthorizeCommand.ExecuteAsync(null);

        // Once authorized, the late arrival drops out of the report totals and out of the pending
        // list.
        Assert.Equal(0, await LateCountAsync());
        Assert.DoesNotContain(au.Rows, r => r.Item.Type == InconsistencyType.Late);

        // Listed again with "pending only" off, the authorized late arrival gets no second authorization.
        au.PendingOnly = false;
        await au.SearchCommand.ExecuteAsync(null);
        // Select all also picks the already authorized row; the count staying at 1 shows the
        // authorize command skips rows that already carry an authorization.
        au.SelectAllCommand.Execute(null);
        await au.AuthorizeCommand.ExecuteAsync(null);
        await using (var ctx = await db.CreateDbContextAsync())
            Assert.Equal(1, await ctx.InconsistencyAuthorizations.CountAsync());
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task Deleting_a_department_in_use_frees_its_employees_and_drops_its_schedules() => Session.Dispatch(async () =>
    {
        var (vm, _, db) = await OpenAsync();
        await vm.Shifts.CreateSuggestedCommand.ExecuteAsync(null);
        // The suggested shifts give the assignment a shift to save; the assignment targets the
        // only department offered.
        var a = vm.Assignments;
        (a.IsDepartmentTarget, a.Department) = (true, Assert.Single(a.Departments));
        await a.SaveCommand.ExecuteAsync(null);
        Assert.Single(a.Rows);

        // The department is picked by its employee count of 1. Its deletion is carried out without
        // a question because no confirmation is wired.
        vm.Departments.Selected = Assert.Single(vm.Departments.Rows, d => d.Employees == 1);
        await vm.Departments.DeleteCommand.ExecuteAsync(null);

        // After the delete, both lists are empty. In the database, employee 101 has no
        // DepartmentId and no schedule assignment is left.
        Assert.Empty(vm.Departments.Rows);
        Assert.Empty(a.Rows);
        await using var ctx = await db.CreateDbContextAsync();
        Assert.Null((await ctx.Employees.SingleAsync(e => e.UserId == "101")).DepartmentId);
        Assert.False(await ctx.ScheduleAssignments.AnyAsync());
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task A_site_is_saved_with_its_department_and_employee_and_the_app_settings_save_as_shown() => Session.Dispatch(async () =>
    {
        var db = await SeedAsync();
        var status = new StatusViewModel();
        var sites = new SitesViewModel(db, status);
        // The sites page is built directly, without SchedulesViewModel, from the same seeded
        // database.
        await sites.LoadAsync();
        (sites.Name, sites.Coordinates, sites.Radius) = ("Oficina", "13.6929, -89.2182", 200);
        // Coordinates are one "latitude, longitude" string, as the stored Latitude below shows.
        // The checked department and the employee found by "Luis" give two assignments, summarized
        // as one department and one employee.
        sites.Departments.Single().IsChecked = true;
        sites.EmployeeSearch = "Luis";
        sites.AddEmployeeCommand.Execute(null);
        await sites.SaveCommand.ExecuteAsync(null);
        Assert.Equal(L.F("{0} depto(s), {1} empleado(s)", 1, 1), Assert.Single(sites.Rows).Assigned);

        // Saving the settings without changing them must succeed, and the stored geofence mode
        // then reads back as Flag.
        await sites.SaveSettingsCommand.ExecuteAsync(null);
        Assert.False(status.IsError, status.Message);
        await using var ctx = await db.CreateDbContextAsync();
        var site = await ctx.Sites.Include(s => s.Assignments).SingleAsync();
        Assert.Equal((13.6929, 200d, 2), (site.Latitude, site.RadiusMeters, site.Assignments.Count));
        Assert.Equal(GeofenceMode.Flag, (await Geofences.LoadSettingsAsync(ctx)).GeofenceMode);
        return true;
    }, CancellationToken.None);
}
