/*
 * Maps the program's entities onto database tables with EF Core. Each entity gets a DbSet, and
 * OnModelCreating sets keys, text lengths, indexes, seed rows and what happens to dependent rows
 * on delete. The enrollment tables are configured first by their own module, then each entity
 * block adds its rules. Several relations use ClientSetNull or Restrict, so any code that deletes
 * a department, shift, device or site must first clear or remove the rows that point to it, or the
 * database refuses the delete.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Data.Schedules;
using CyriLin.Enrollment.Data;

namespace CyriLin.Data;

/// <summary>
/// La base de datos del programa (SQLite o SQL Server). Las tablas llevan el nombre de su DbSet.
/// </summary>
public class CyriLinDbContext : DbContext
{
    /// <summary>
    /// The options decide the provider and connection; SimpleDbContextFactory builds them for
    /// SQLite or SQL Server and passes the same options to every new context.
    /// </summary>
    public CyriLinDbContext(DbContextOptions<CyriLinDbContext> options) : base(options) { }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() when read instead of holding a field, so the context
    /// stores no set of its own.
    /// </summary>
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<DeviceUser> DeviceUsers => Set<DeviceUser>();
    public DbSet<AttendanceLog> AttendanceLogs => Set<AttendanceLog>();
    public DbSet<Department> Departments => Set<Department>();
    public DbSet<Position> Positions => Set<Position>();
    public DbSet<ShiftTemplate> ShiftTemplates => Set<ShiftTemplate>();
    public DbSet<ShiftRotation> ShiftRotations => Set<ShiftRotation>();
    public DbSet<RotationSlot> RotationSlots => Set<RotationSlot>();
    public DbSet<ScheduleAssignment> ScheduleAssignments => Set<ScheduleAssignment>();
    public DbSet<Holiday> Holidays => Set<Holiday>();
    public DbSet<Absence> Absences => Set<Absence>();
    public DbSet<AttendanceRules> AttendanceRules => Set<AttendanceRules>();
    public DbSet<AuthorizationReason> AuthorizationReasons => Set<AuthorizationReason>();
    public DbSet<InconsistencyAuthorization> InconsistencyAuthorizations => Set<InconsistencyAuthorization>();
    public DbSet<Site> Sites => Set<Site>();
    public DbSet<SiteAssignment> SiteAssignments => Set<SiteAssignment>();
    public DbSet<MobileSettings> MobileSettings => Set<MobileSettings>();
    /// <summary>
    /// Evidence rows share the key of their punch, so a punch has at most one evidence row.
    /// </summary>
    public DbSet<PunchEvidence> PunchEvidence => Set<PunchEvidence>();
    public DbSet<DeviceGroup> DeviceGroups => Set<DeviceGroup>();
    public DbSet<DeviceGroupMember> DeviceGroupMembers => Set<DeviceGroupMember>();
    public DbSet<EmployeeDevice> EmployeeDevices => Set<EmployeeDevice>();
    public DbSet<PushCommand> PushCommands => Set<PushCommand>();
    public DbSet<CompanySettings> CompanySettings => Set<CompanySettings>();
    public DbSet<LicenseRecord> LicenseRecords => Set<LicenseRecord>();
    public DbSet<AppUser> AppUsers => Set<AppUser>();
    /// <summary>Operaciones de enrolamiento; también la bitácora de auditoría.</summary>
    public DbSet<EnrollmentOperation> Operations => Set<EnrollmentOperation>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Enrollment entities are configured by their own module before the rest of the model.
        EnrollmentModel.Configure(b);

        b.Entity<Employee>(e =>
        {
            // The key is the code punched on the clock, with the same 24-character limit as
            // AttendanceLog.UserId, so a punch's code always fits an employee key.
            e.HasKey(x => x.UserId);
            e.Property(x => x.UserId).HasMaxLength(24);
            e.Property(x => x.CardNumber).HasMaxLength(20);
            // The index is not unique, so the database itself lets two employees share a card
            // number.
            e.HasIndex(x => x.CardNumber);
            // Deleting a department or position leaves its employees without one; the code
            // clears the references itself.
            e.HasOne(x => x.Department).WithMany(d => d.Employees)
                .HasForeignKey(x => x.DepartmentId).OnDelete(DeleteBehavior.ClientSetNull);
            e.HasOne(x => x.Position).WithMany(p => p.Employees)
                .HasForeignKey(x => x.PositionId).OnDelete(DeleteBehavior.ClientSetNull);
        });

        b.Entity<Device>(e =>
        {
            // IsPush is not stored as a column.
            e.Ignore(x => x.IsPush);
            e.Property(x => x.SerialNumber).HasMaxLength(64);
            e.Property(x => x.PushInfo).HasMaxLength(2000);
            // The serial number is indexed for lookups but not unique.
            e.HasIndex(x => x.SerialNumber);
        });

        b.Entity<DeviceUser>(e =>
        {
            // The composite key allows one row per employee on each device.
            e.HasKey(x => new { x.DeviceId, x.UserId });
            e.HasOne(x => x.Device).WithMany().HasForeignKey(x => x.DeviceId);
            e.HasOne(x => x.Employee).WithMany(x => x.Devices).HasForeignKey(x => x.UserId);
        });

        b.Entity<AttendanceLog>(e =>
        {
            // UserId is the code punched on the clock, kept even when no employee has it: no FK.
            e.Property(x => x.UserId).HasMaxLength(24).IsRequired();
            // A clock with punches is deactivated, never deleted.
            e.HasOne(x => x.Device).WithMany().HasForeignKey(x => x.DeviceId).OnDelete(DeleteBehavior.Restrict);
            // These three indexes serve lookups by device, user and time; by user and time; and by
            // time alone.
            e.HasIndex(x => new { x.DeviceId, x.UserId, x.Timestamp });
            e.HasIndex(x => new { x.UserId, x.Timestamp });
            e.HasIndex(x => x.Timestamp);
        });

        b.Entity<PunchEvidence>(e =>
        {
            e.HasKey(x => x.AttendanceLogId);
            // The key is never generated here: it comes from the punch, which is why a new punch
            // and its evidence are saved together through the AttendanceLog navigation.
            e.Property(x => x.AttendanceLogId).ValueGeneratedNever();
            e.HasOne(x => x.AttendanceLog).WithOne().HasForeignKey<PunchEvidence>(x => x.AttendanceLogId);
            // A resent phone punch (same ClientId) is refused by the database.
            e.HasIndex(x => x.ClientId).IsUnique();
            e.Property(x => x.Suspicion).HasMaxLength(200);
            // Sites are deleted in the database after their evidence is unlinked.
            e.HasOne<Site>().WithMany().HasForeignKey(x => x.SiteId).OnDelete(DeleteBehavior.ClientSetNull);
        });

        // Department and position names are required and limited to 100 characters.
        b.Entity<Department>().Property(x => x.Name).HasMaxLength(100).IsRequired();
        b.Entity<Position>().Property(x => x.Name).HasMaxLength(100).IsRequired();

        b.Entity<ShiftTemplate>(e =>
        {
            // Span, ExpectedWork and DisplayCode are computed from other columns, so they are kept
            // out of the table.
            e.Ignore(x => x.Span);
            e.Ignore(x => x.ExpectedWork);
            e.Ignore(x => x.DisplayCode);
            e.Property(x => x.Code).HasMaxLength(20);
        });

        b.Entity<ShiftRotation>(e =>
        {
            // The rotation is deleted without loading its slots.
            e.HasMany(x => x.Slots).WithOne().HasForeignKey("RotationId").OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<RotationSlot>(e =>
        {
            // Unique per rotation, so a rotation cannot have two slots with the same Index.
            e.HasIndex("RotationId", nameof(RotationSlot.Index)).IsUnique();
            // Shifts in use are deactivated, not deleted.
            e.HasOne<ShiftTemplate>().WithMany().HasForeignKey(x => x.ShiftTemplateId).OnDelete(DeleteBehavior.Restrict);
        });

        b.Entity<ScheduleAssignment>(e =>
        {
            // Deleting an employee makes the database delete that employee's schedule assignments.
            e.HasOne<Employee>().WithMany().HasForeignKey(x => x.EmployeeId).OnDelete(DeleteBehavior.Cascade);
            // The department's assignments are removed by the code before the department.
            e.HasOne<Department>().WithMany().HasForeignKey(x => x.DepartmentId).OnDelete(DeleteBehavior.ClientSetNull);
            // Restrict keeps a shift or rotation that is still assigned from being deleted.
            e.HasOne<ShiftTemplate>().WithMany().HasForeignKey(x => x.ShiftTemplateId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<ShiftRotation>().WithMany().HasForeignKey(x => x.RotationId).OnDelete(DeleteBehavior.Restrict);
        });

        b.Entity<Holiday>(e =>
        {
            e.HasIndex(x => x.Date);
            // Seed: the holidays of the current and the next year (more are added from the
            // Holidays page).
            e.HasData(new[] { 2026, 2027 }.SelectMany(ElSalvadorHolidays.For)
                .Select((h, i) => new Holiday { Id = i + 1, Date = h.Date, Name = h.Name }));
        });

        b.Entity<Absence>(e =>
        {
            e.HasOne(x => x.Employee).WithMany().HasForeignKey(x => x.EmployeeId);
        });

        // Settings rows get their Id from the code rather than from the database.
        b.Entity<AttendanceRules>().Property(x => x.Id).ValueGeneratedNever();
        b.Entity<MobileSettings>().Property(x => x.Id).ValueGeneratedNever();
        b.Entity<CompanySettings>(e =>
        {
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.Name).HasMaxLength(150).IsRequired();
        });
        // The license is read and written as the single row with Id 1, so its Id is never
        // generated.
        b.Entity<LicenseRecord>().Property(x => x.Id).ValueGeneratedNever();

        b.Entity<AuthorizationReason>(e =>
        {
            e.Property(x => x.Code).HasMaxLength(12).IsRequired();
            e.Property(x => x.Name).HasMaxLength(100).IsRequired();
            // The unique index stops two reasons from sharing a code.
            e.HasIndex(x => x.Code).IsUnique();
            // The seed carries fixed Ids 1 to 4, so reasons added later must not reuse them.
            e.HasData(SeedReasons);
        });

        b.Entity<InconsistencyAuthorization>(e =>
        {
            // A reason in use is deactivated, not deleted.
            e.HasOne<AuthorizationReason>().WithMany().HasForeignKey(x => x.ReasonId).OnDelete(DeleteBehavior.Restrict);
        });

        b.Entity<Site>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(100).IsRequired();
            // Sites are removed with ExecuteDelete, so the database deletes their assignments.
            e.HasMany(x => x.Assignments).WithOne().HasForeignKey("SiteId").OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<DeviceGroup>(e =>
        {
            // Deleting a group makes the database remove its members.
            e.HasMany(x => x.Members).WithOne().HasForeignKey(x => x.GroupId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<DeviceGroupMember>(e =>
        {
            e.HasKey(x => new { x.GroupId, x.DeviceId });
            // Deleting a device makes the database remove it from every group.
            e.HasOne<Device>().WithMany().HasForeignKey(x => x.DeviceId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<EmployeeDevice>(e =>
        {
            // The code removes these rows before deleting a device or a group.
            e.HasOne(x => x.Device).WithMany().HasForeignKey(x => x.DeviceId).OnDelete(DeleteBehavior.ClientSetNull);
            e.HasOne(x => x.Group).WithMany().HasForeignKey(x => x.GroupId).OnDelete(DeleteBehavior.ClientSetNull);
        });

        b.Entity<PushCommand>(e =>
        {
            // A device's pending commands are deleted with the device.
            e.HasOne<Device>().WithMany().HasForeignKey(x => x.DeviceId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<AppUser>(e =>
        {
            e.Property(x => x.UserName).HasMaxLength(50).IsRequired();
            // The unique index stops two users from sharing a user name.
            e.HasIndex(x => x.UserName).IsUnique();
        });
    }

    /// <summary>
    /// Motivos de autorización con que empieza una base nueva; se editan en Horarios > Motivos.
    /// </summary>
    static readonly AuthorizationReason[] SeedReasons =
    [
        new() { Id = 1, Code = "PCG", Name = "Permiso con goce", IsPaid = true, IsActive = true, AppliesTo = Leave },
        new() { Id = 2, Code = "PSG", Name = "Permiso sin goce", IsPaid = false, IsActive = true, AppliesTo = Leave },
        new() { Id = 3, Code = "INC", Name = "Incapacidad", IsPaid = true, IsActive = true, AppliesTo = Leave },
        new() { Id = 4, Code = "EX", Name = "Extra autorizada", IsPaid = true, IsActive = true, AppliesTo = InconsistencyKinds.Overtime },
    ];

    /// <summary>
    /// Every kind except overtime, so the three leave reasons can authorize all inconsistencies but
    /// overtime, which only the fourth reason covers.
    /// </summary>
    const InconsistencyKinds Leave = InconsistencyKinds.All & ~InconsistencyKinds.Overtime;
}
