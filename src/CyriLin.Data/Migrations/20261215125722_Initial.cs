/*
 * Builds the whole SQL Server schema for attendance data through Entity Framework Core: login
 * users, clock devices with their groups and queued push commands, raw punch logs with optional
 * mobile evidence, employees and their biometric templates, shifts, rotations, schedules,
 * absences, authorizations and settings tables. Up creates every table before any table whose
 * foreign key points at it, then seeds authorization reasons and holidays, then adds indexes. Down
 * drops the same tables, each table holding foreign keys before the tables it references, so
 * indexes and seeded rows go with them. Any table added to Up needs a matching drop in Down,
 * placed where this order still holds.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CyriLin.Data.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Login accounts for the application. UserName is capped at 50 characters because it
            // carries a unique index and SQL Server cannot use nvarchar(max) as an index key.
            // EmployeeId is a plain nvarchar(max) string with no foreign key, so the database
            // never checks it against Employees. Role is stored as an int, and LastLoginUtc stays
            // null until something writes it.
            migrationBuilder.CreateTable(
                name: "AppUsers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    FullName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Role = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "bit", nullable: false),
                    EmployeeId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastLoginUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppUsers", x => x.Id);
                });

            // Id has no identity annotation, so every insert must supply its own Id value. Every
            // column is non-nullable, so a row cannot be saved with any rule missing. DayStart and
            // NightStart map TimeOnly to SQL time, a time of day with no date part.
            migrationBuilder.CreateTable(
                name: "AttendanceRules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    DayStart = table.Column<TimeOnly>(type: "time", nullable: false),
                    NightStart = table.Column<TimeOnly>(type: "time", nullable: false),
                    DailyHours = table.Column<int>(type: "int", nullable: false),
                    WeeklyHours = table.Column<int>(type: "int", nullable: false),
                    OvertimeSurchargePercent = table.Column<int>(type: "int", nullable: false),
                    NightSurchargePercent = table.Column<int>(type: "int", nullable: false),
                    DefaultToleranceMinutes = table.Column<int>(type: "int", nullable: false),
                    DuplicatePunchMinutes = table.Column<int>(type: "int", nullable: false),
                    EarlyWindowMinutes = table.Column<int>(type: "int", nullable: false),
                    LateWindowMinutes = table.Column<int>(type: "int", nullable: false),
                    OvertimeBeforeShift = table.Column<bool>(type: "bit", nullable: false),
                    OvertimeEntryBlockMinutes = table.Column<int>(type: "int", nullable: false),
                    OvertimeExitBlockMinutes = table.Column<int>(type: "int", nullable: false),
                    RepeatedPunchMinutes = table.Column<int>(type: "int", nullable: false),
                    OvertimeExitToleranceMinutes = table.Column<int>(type: "int", nullable: false),
                    OvertimeRequiresAuthorization = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttendanceRules", x => x.Id);
                });

            // Reasons that authorizations point at through ReasonId. Code is limited to 12
            // characters so it can be the key of the unique index created further down. AppliesTo
            // is a plain int; the seeded rows below write it as given.
            migrationBuilder.CreateTable(
                name: "AuthorizationReasons",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Code = table.Column<string>(type: "nvarchar(12)", maxLength: 12, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    IsPaid = table.Column<bool>(type: "bit", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    AppliesTo = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuthorizationReasons", x => x.Id);
                });

            // Id is supplied by the caller, as there is no identity. Name is limited to 150
            // characters while Subtitle is unbounded and optional. Logo holds raw image bytes in
            // varbinary(max) and may be null.
            migrationBuilder.CreateTable(
                name: "CompanySettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    Subtitle = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Logo = table.Column<byte[]>(type: "varbinary(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompanySettings", x => x.Id);
                });

            // Referenced by Employees and ScheduleAssignments through foreign keys with no delete
            // action, so a department still in use by either table cannot be deleted.
            migrationBuilder.CreateTable(
                name: "Departments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Departments", x => x.Id);
                });

            // Groups are joined to devices through DeviceGroupMembers, which cascades when a group
            // is deleted, and are referenced by EmployeeDevices, which does not, so a group still
            // named in EmployeeDevices cannot be deleted.
            migrationBuilder.CreateTable(
                name: "DeviceGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceGroups", x => x.Id);
                });

            // Devices are the principal for logs, push commands, group membership and device
            // users. Most strings are nvarchar(max), but SerialNumber is capped at 64 characters
            // so it can be indexed, and PushInfo at 2000; SQL Server rejects a longer value with a
            // truncation error rather than cutting it. Port and CommKey are required ints, while
            // credentials, location and model may be null.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Vendor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DriverId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Host = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Port = table.Column<int>(type: "int", nullable: false),
                    CommKey = table.Column<int>(type: "int", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Password = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Location = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SerialNumber = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    Model = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    LastSyncUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Protocol = table.Column<int>(type: "int", nullable: false),
                    PushStatus = table.Column<int>(type: "int", nullable: false),
                    LastSeenUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PushInfo = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    PushOptions = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AttLogStamp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    OperLogStamp = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Devices", x => x.Id);
                });

            // Audit-style rows with a bigint identity. DeviceId and UserId carry no foreign keys,
            // so rows remain after the device or employee they name is deleted and may name ones
            // that never existed. Action is capped at 32 and Message at 1000 characters; longer
            // writes fail.
            migrationBuilder.CreateTable(
                name: "EnrollmentOperations",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TimestampUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Action = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    DeviceId = table.Column<int>(type: "int", nullable: true),
                    UserId = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: true),
                    Success = table.Column<bool>(type: "bit", nullable: false),
                    Message = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Actor = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EnrollmentOperations", x => x.Id);
                });

            // Date is a DateOnly stored as SQL date. The index on Date created below is not
            // unique, so two holidays may share a day.
            migrationBuilder.CreateTable(
                name: "Holidays",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Holidays", x => x.Id);
                });

            // Id has no identity, so the application picks it. Token is unbounded and optional;
            // HighWaterMarkUtc is nullable while UpdatedUtc must always be set.
            migrationBuilder.CreateTable(
                name: "LicenseRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    Token = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsTrial = table.Column<bool>(type: "bit", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    HighWaterMarkUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseRecords", x => x.Id);
                });

            // Id is caller-supplied, as there is no identity. MaxAccuracyMeters maps double to SQL
            // float; GeofenceMode and OfflineHours are plain ints.
            migrationBuilder.CreateTable(
                name: "MobileSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    PhotoRequired = table.Column<bool>(type: "bit", nullable: false),
                    GeofenceMode = table.Column<int>(type: "int", nullable: false),
                    MaxAccuracyMeters = table.Column<double>(type: "float", nullable: false),
                    OfflineHours = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MobileSettings", x => x.Id);
                });

            // Positions mirror Departments in shape and are referenced by Employees with no delete
            // action, so a position held by any employee cannot be deleted.
            migrationBuilder.CreateTable(
                name: "Positions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Positions", x => x.Id);
                });

            // Parent of RotationSlots, whose rows are deleted with it. ScheduleAssignments refer
            // to it with Restrict, so a rotation used by any schedule cannot be deleted.
            migrationBuilder.CreateTable(
                name: "ShiftRotations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Unit = table.Column<int>(type: "int", nullable: false),
                    StartDate = table.Column<DateOnly>(type: "date", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ShiftRotations", x => x.Id);
                });

            // Start and End are times of day; CrossesMidnight is stored separately, so nothing in
            // the schema ties it to the order of Start and End. Code is capped at 20 characters
            // and optional, Color is required. Days and BreakMode are ints. RotationSlots and
            // ScheduleAssignments both reference this table with Restrict.
            migrationBuilder.CreateTable(
                name: "ShiftTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Start = table.Column<TimeOnly>(type: "time", nullable: false),
                    End = table.Column<TimeOnly>(type: "time", nullable: false),
                    CrossesMidnight = table.Column<bool>(type: "bit", nullable: false),
                    LateToleranceMinutes = table.Column<int>(type: "int", nullable: false),
                    EarlyLeaveToleranceMinutes = table.Column<int>(type: "int", nullable: false),
                    BreakMode = table.Column<int>(type: "int", nullable: false),
                    BreakMinutes = table.Column<int>(type: "int", nullable: false),
                    OvertimeAfterMinutes = table.Column<int>(type: "int", nullable: false),
                    Days = table.Column<int>(type: "int", nullable: false),
                    Color = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ShiftTemplates", x => x.Id);
                });

            // Latitude, Longitude and RadiusMeters are all required doubles. SiteAssignments
            // cascade when a site is deleted, but PunchEvidence refers to sites with no delete
            // action, so a site named by any evidence row cannot be deleted.
            migrationBuilder.CreateTable(
                name: "Sites",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Latitude = table.Column<double>(type: "float", nullable: false),
                    Longitude = table.Column<double>(type: "float", nullable: false),
                    RadiusMeters = table.Column<double>(type: "float", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sites", x => x.Id);
                });

            // Created after AuthorizationReasons because its ReasonId foreign key needs that table
            // to exist first. EmployeeId is an unbounded string with no foreign key. To and
            // Minutes are nullable, so a row may cover only Date and carry no minute count.
            migrationBuilder.CreateTable(
                name: "InconsistencyAuthorizations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmployeeId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    To = table.Column<DateOnly>(type: "date", nullable: true),
                    Type = table.Column<int>(type: "int", nullable: false),
                    Minutes = table.Column<int>(type: "int", nullable: true),
                    ReasonId = table.Column<int>(type: "int", nullable: false),
                    Unpaid = table.Column<bool>(type: "bit", nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InconsistencyAuthorizations", x => x.Id);
                    // Restrict makes the database reject deleting a reason while any authorization
                    // still points at it.
                    table.ForeignKey(
                        name: "FK_InconsistencyAuthorizations_AuthorizationReasons_ReasonId",
                        column: x => x.ReasonId,
                        principalTable: "AuthorizationReasons",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Raw punches, one row per downloaded record. UserId is a 24-character string matching
            // the width of Employees.UserId, but it has no foreign key to Employees, so logs
            // survive employee deletion and may hold ids unknown to that table. Timestamp is
            // datetime2, which stores no offset, next to DownloadedUtc.
            migrationBuilder.CreateTable(
                name: "AttendanceLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    DeviceId = table.Column<int>(type: "int", nullable: false),
                    UserId = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    VerifyMode = table.Column<int>(type: "int", nullable: false),
                    VerifyCode = table.Column<int>(type: "int", nullable: false),
                    State = table.Column<int>(type: "int", nullable: false),
                    WorkCode = table.Column<int>(type: "int", nullable: false),
                    DownloadedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttendanceLogs", x => x.Id);
                    // Restrict means a device with any logs cannot be deleted; the whole delete
                    // fails, including the cascades set up on PushCommands, DeviceGroupMembers and
                    // DeviceUsers.
                    table.ForeignKey(
                        name: "FK_AttendanceLogs_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Join table between groups and devices with no surrogate key.
            migrationBuilder.CreateTable(
                name: "DeviceGroupMembers",
                columns: table => new
                {
                    GroupId = table.Column<int>(type: "int", nullable: false),
                    DeviceId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a device appear at most once in each group. Because
                    // it leads with GroupId, lookups by device alone use the separate DeviceId
                    // index created below.
                    table.PrimaryKey("PK_DeviceGroupMembers", x => new { x.GroupId, x.DeviceId });
                    // Deleting a group removes its membership rows.
                    table.ForeignKey(
                        name: "FK_DeviceGroupMembers_DeviceGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "DeviceGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a device removes its membership rows too, so neither side of the
                    // join blocks the other's deletion.
                    table.ForeignKey(
                        name: "FK_DeviceGroupMembers_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Both DeviceId and GroupId are nullable and the schema requires neither, so a row may
            // name a device, a group, both or none. EmployeeId is an unindexed nvarchar(max) with
            // no foreign key.
            migrationBuilder.CreateTable(
                name: "EmployeeDevices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmployeeId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    DeviceId = table.Column<int>(type: "int", nullable: true),
                    GroupId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmployeeDevices", x => x.Id);
                    // No onDelete is given, so the database takes no action and rejects deleting a
                    // group that any row here still names.
                    table.ForeignKey(
                        name: "FK_EmployeeDevices_DeviceGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "DeviceGroups",
                        principalColumn: "Id");
                    // Likewise, a device named here cannot be deleted until these rows are changed
                    // or removed.
                    table.ForeignKey(
                        name: "FK_EmployeeDevices_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id");
                });

            // Queue of commands per device. SentUtc, CompletedUtc, ReturnCode and Result are
            // nullable, so a row can exist before it is sent or answered; Attempts is required and
            // counts independently of them.
            migrationBuilder.CreateTable(
                name: "PushCommands",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    DeviceId = table.Column<int>(type: "int", nullable: false),
                    Command = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    SentUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Attempts = table.Column<int>(type: "int", nullable: false),
                    CompletedUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ReturnCode = table.Column<int>(type: "int", nullable: true),
                    Result = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PushCommands", x => x.Id);
                    // Deleting a device deletes its queued and completed commands.
                    table.ForeignKey(
                        name: "FK_PushCommands_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after Departments and Positions, which its foreign keys reference. The key
            // is the 24-character UserId string rather than an identity number; Absences,
            // BiometricTemplates, DeviceUsers and ScheduleAssignments all join on it. CardNumber
            // is capped at 20 characters so it can be indexed below; that index is not unique.
            migrationBuilder.CreateTable(
                name: "Employees",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CardNumber = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Password = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Privilege = table.Column<int>(type: "int", nullable: false),
                    VerifyMode = table.Column<int>(type: "int", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    DepartmentId = table.Column<int>(type: "int", nullable: true),
                    PositionId = table.Column<int>(type: "int", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Inserting a second employee with the same UserId fails, so UserId must be
                    // known before saving.
                    table.PrimaryKey("PK_Employees", x => x.UserId);
                    // No delete action: a department with employees cannot be deleted.
                    // DepartmentId is nullable, so an employee may have none.
                    table.ForeignKey(
                        name: "FK_Employees_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id");
                    // Same rule for positions: a position held by any employee cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Employees_Positions_PositionId",
                        column: x => x.PositionId,
                        principalTable: "Positions",
                        principalColumn: "Id");
                });

            // Both foreign keys are nullable, so a slot can exist without a rotation or without a
            // shift template.
            migrationBuilder.CreateTable(
                name: "RotationSlots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Index = table.Column<int>(type: "int", nullable: false),
                    ShiftTemplateId = table.Column<int>(type: "int", nullable: true),
                    RotationId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RotationSlots", x => x.Id);
                    // Deleting a rotation deletes its slots.
                    table.ForeignKey(
                        name: "FK_RotationSlots_ShiftRotations_RotationId",
                        column: x => x.RotationId,
                        principalTable: "ShiftRotations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a shift template that any slot still uses.
                    table.ForeignKey(
                        name: "FK_RotationSlots_ShiftTemplates_ShiftTemplateId",
                        column: x => x.ShiftTemplateId,
                        principalTable: "ShiftTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A row may target an employee, a department or neither; the schema enforces only that
            // SiteId, when set, names an existing site.
            migrationBuilder.CreateTable(
                name: "SiteAssignments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmployeeId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DepartmentId = table.Column<int>(type: "int", nullable: true),
                    SiteId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SiteAssignments", x => x.Id);
                    // Deleting a site deletes its assignments, though the delete still fails if
                    // PunchEvidence names the site.
                    table.ForeignKey(
                        name: "FK_SiteAssignments_Sites_SiteId",
                        column: x => x.SiteId,
                        principalTable: "Sites",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Optional extra data for a punch, created after AttendanceLogs and Sites, which it
            // references. The coordinates, accuracy and distance are all nullable doubles.
            // PhotoBase64 keeps the photo as text in nvarchar(max).
            migrationBuilder.CreateTable(
                name: "PunchEvidence",
                columns: table => new
                {
                    AttendanceLogId = table.Column<long>(type: "bigint", nullable: false),
                    Latitude = table.Column<double>(type: "float", nullable: true),
                    Longitude = table.Column<double>(type: "float", nullable: true),
                    AccuracyMeters = table.Column<double>(type: "float", nullable: true),
                    SiteId = table.Column<int>(type: "int", nullable: true),
                    DistanceMeters = table.Column<double>(type: "float", nullable: true),
                    OutOfZone = table.Column<bool>(type: "bit", nullable: false),
                    OutOfZoneReason = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PhotoBase64 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CapturedOffline = table.Column<bool>(type: "bit", nullable: false),
                    ClientId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Suspicion = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is the log id itself, so a log has at most one evidence row
                    // and the row cannot outlive it.
                    table.PrimaryKey("PK_PunchEvidence", x => x.AttendanceLogId);
                    // Deleting an attendance log deletes its evidence.
                    table.ForeignKey(
                        name: "FK_PunchEvidence_AttendanceLogs_AttendanceLogId",
                        column: x => x.AttendanceLogId,
                        principalTable: "AttendanceLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No delete action, so a site referenced by any evidence row cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_PunchEvidence_Sites_SiteId",
                        column: x => x.SiteId,
                        principalTable: "Sites",
                        principalColumn: "Id");
                });

            // EmployeeId is nvarchar(24) to match Employees.UserId. From and To are both required
            // dates; nothing in the schema checks that From comes before To.
            migrationBuilder.CreateTable(
                name: "Absences",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmployeeId = table.Column<string>(type: "nvarchar(24)", nullable: false),
                    Type = table.Column<int>(type: "int", nullable: false),
                    From = table.Column<DateOnly>(type: "date", nullable: false),
                    To = table.Column<DateOnly>(type: "date", nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Absences", x => x.Id);
                    // Deleting an employee deletes their absences.
                    table.ForeignKey(
                        name: "FK_Absences_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "UserId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Data is required raw bytes. The unique index created below on UserId, Type, Index
            // and Format allows one template per combination, so a second insert with the same
            // four values fails rather than adding a copy.
            migrationBuilder.CreateTable(
                name: "BiometricTemplates",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: false),
                    Type = table.Column<int>(type: "int", nullable: false),
                    Index = table.Column<int>(type: "int", nullable: false),
                    Format = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Data = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    IsDuress = table.Column<bool>(type: "bit", nullable: false),
                    SourceDeviceId = table.Column<int>(type: "int", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BiometricTemplates", x => x.Id);
                    // Deleting an employee deletes their templates. SourceDeviceId has no foreign
                    // key, so deleting that device leaves the template in place.
                    table.ForeignKey(
                        name: "FK_BiometricTemplates_Employees_UserId",
                        column: x => x.UserId,
                        principalTable: "Employees",
                        principalColumn: "UserId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links an employee to a device, with Uid as a separate required int.
            migrationBuilder.CreateTable(
                name: "DeviceUsers",
                columns: table => new
                {
                    DeviceId = table.Column<int>(type: "int", nullable: false),
                    UserId = table.Column<string>(type: "nvarchar(24)", nullable: false),
                    Uid = table.Column<int>(type: "int", nullable: false),
                    LastSeenUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows one row per device and employee pair; the UserId
                    // index below serves lookups by employee alone.
                    table.PrimaryKey("PK_DeviceUsers", x => new { x.DeviceId, x.UserId });
                    // Deleting a device removes its user rows.
                    table.ForeignKey(
                        name: "FK_DeviceUsers_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an employee also removes their rows, so neither side blocks the
                    // other.
                    table.ForeignKey(
                        name: "FK_DeviceUsers_Employees_UserId",
                        column: x => x.UserId,
                        principalTable: "Employees",
                        principalColumn: "UserId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last because it references four tables. EmployeeId, DepartmentId,
            // ShiftTemplateId and RotationId are all nullable, so the schema does not require a
            // target or a schedule to be set. To is nullable while From is required.
            migrationBuilder.CreateTable(
                name: "ScheduleAssignments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmployeeId = table.Column<string>(type: "nvarchar(24)", nullable: true),
                    DepartmentId = table.Column<int>(type: "int", nullable: true),
                    ShiftTemplateId = table.Column<int>(type: "int", nullable: true),
                    RotationId = table.Column<int>(type: "int", nullable: true),
                    From = table.Column<DateOnly>(type: "date", nullable: false),
                    To = table.Column<DateOnly>(type: "date", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleAssignments", x => x.Id);
                    // No delete action: a department named by any assignment cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ScheduleAssignments_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id");
                    // Deleting an employee deletes their schedule assignments.
                    table.ForeignKey(
                        name: "FK_ScheduleAssignments_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "UserId",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict keeps a rotation from being deleted while an assignment uses it.
                    table.ForeignKey(
                        name: "FK_ScheduleAssignments_ShiftRotations_RotationId",
                        column: x => x.RotationId,
                        principalTable: "ShiftRotations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict keeps a shift template from being deleted while an assignment uses
                    // it.
                    table.ForeignKey(
                        name: "FK_ScheduleAssignments_ShiftTemplates_ShiftTemplateId",
                        column: x => x.ShiftTemplateId,
                        principalTable: "ShiftTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each inner brace is one row, with values in the order of the columns array, not the
            // table order. For example, the first row sets Id 1, AppliesTo 95, Code PCG, IsActive
            // true, IsPaid true. Because Id is an identity column, EF Core wraps this in SET
            // IDENTITY_INSERT, and SQL Server then moves the identity past the highest inserted
            // value, so the next generated Id is 5. The codes must stay distinct to satisfy the
            // unique index on Code.
            migrationBuilder.InsertData(
                table: "AuthorizationReasons",
                columns: new[] { "Id", "AppliesTo", "Code", "IsActive", "IsPaid", "Name" },
                values: new object[,]
                {
                    { 1, 95, "PCG", true, true, "Permiso con goce" },
                    { 2, 95, "PSG", true, false, "Permiso sin goce" },
                    { 3, 95, "INC", true, true, "Incapacidad" },
                    { 4, 32, "EX", true, true, "Extra autorizada" }
                });

            // The 22 rows repeat the same set of holiday names for two years. As with the reasons,
            // explicit Ids on an identity column go through IDENTITY_INSERT, so the next generated
            // Id after this seed is 23.
            migrationBuilder.InsertData(
                table: "Holidays",
                columns: new[] { "Id", "Date", "Name" },
                values: new object[,]
                {
                    { 1, new DateOnly(2026, 1, 1), "Año Nuevo" },
                    { 2, new DateOnly(2026, 4, 2), "Jueves Santo" },
                    { 3, new DateOnly(2026, 4, 3), "Viernes Santo" },
                    { 4, new DateOnly(2026, 4, 4), "Sábado Santo" },
                    { 5, new DateOnly(2026, 5, 1), "Día del Trabajo" },
                    { 6, new DateOnly(2026, 5, 10), "Día de la Madre" },
                    { 7, new DateOnly(2026, 6, 17), "Día del Padre" },
                    { 8, new DateOnly(2026, 8, 6), "Fiesta del Divino Salvador del Mundo" },
                    { 9, new DateOnly(2026, 9, 15), "Día de la Independencia" },
                    { 10, new DateOnly(2026, 11, 2), "Día de los Difuntos" },
                    { 11, new DateOnly(2026, 12, 25), "Navidad" },
                    { 12, new DateOnly(2027, 1, 1), "Año Nuevo" },
                    { 13, new DateOnly(2027, 3, 25), "Jueves Santo" },
                    { 14, new DateOnly(2027, 3, 26), "Viernes Santo" },
                    { 15, new DateOnly(2027, 3, 27), "Sábado Santo" },
                    { 16, new DateOnly(2027, 5, 1), "Día del Trabajo" },
                    { 17, new DateOnly(2027, 5, 10), "Día de la Madre" },
                    { 18, new DateOnly(2027, 6, 17), "Día del Padre" },
                    { 19, new DateOnly(2027, 8, 6), "Fiesta del Divino Salvador del Mundo" },
                    { 20, new DateOnly(2027, 9, 15), "Día de la Independencia" },
                    { 21, new DateOnly(2027, 11, 2), "Día de los Difuntos" },
                    { 22, new DateOnly(2027, 12, 25), "Navidad" }
                });

            // Indexes are added after the seed data, so the seeded rows are indexed when each
            // index is built.
            migrationBuilder.CreateIndex(
                name: "IX_Absences_EmployeeId",
                table: "Absences",
                column: "EmployeeId");

            // Unique, so two login accounts cannot share a UserName; whether two names that differ
            // only in letter case clash depends on the database collation.
            migrationBuilder.CreateIndex(
                name: "IX_AppUsers_UserName",
                table: "AppUsers",
                column: "UserName",
                unique: true);

            // Leading with DeviceId also covers lookups on the DeviceId foreign key. Not unique,
            // so the database accepts a repeated punch from the same device, user and time.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceLogs_DeviceId_UserId_Timestamp",
                table: "AttendanceLogs",
                columns: new[] { "DeviceId", "UserId", "Timestamp" });

            // Serves range scans by time across all devices and users.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceLogs_Timestamp",
                table: "AttendanceLogs",
                column: "Timestamp");

            // Serves per-user time ranges regardless of device.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceLogs_UserId_Timestamp",
                table: "AttendanceLogs",
                columns: new[] { "UserId", "Timestamp" });

            migrationBuilder.CreateIndex(
                name: "IX_AuthorizationReasons_Code",
                table: "AuthorizationReasons",
                column: "Code",
                unique: true);

            // Unique across all four columns; this is the rule that limits each user to one
            // template per type, index and format.
            migrationBuilder.CreateIndex(
                name: "IX_BiometricTemplates_UserId_Type_Index_Format",
                table: "BiometricTemplates",
                columns: new[] { "UserId", "Type", "Index", "Format" },
                unique: true);

            // The composite key leads with GroupId, so this index gives device-first lookups their
            // own path.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceGroupMembers_DeviceId",
                table: "DeviceGroupMembers",
                column: "DeviceId");

            // Not unique, so the database does not stop two devices from sharing a serial number;
            // it only speeds up lookups by it.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_SerialNumber",
                table: "Devices",
                column: "SerialNumber");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceUsers_UserId",
                table: "DeviceUsers",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_EmployeeDevices_DeviceId",
                table: "EmployeeDevices",
                column: "DeviceId");

            migrationBuilder.CreateIndex(
                name: "IX_EmployeeDevices_GroupId",
                table: "EmployeeDevices",
                column: "GroupId");

            // Not unique, so the same card number may be stored on more than one employee.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_CardNumber",
                table: "Employees",
                column: "CardNumber");

            migrationBuilder.CreateIndex(
                name: "IX_Employees_DepartmentId",
                table: "Employees",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_Employees_PositionId",
                table: "Employees",
                column: "PositionId");

            migrationBuilder.CreateIndex(
                name: "IX_EnrollmentOperations_TimestampUtc",
                table: "EnrollmentOperations",
                column: "TimestampUtc");

            migrationBuilder.CreateIndex(
                name: "IX_Holidays_Date",
                table: "Holidays",
                column: "Date");

            migrationBuilder.CreateIndex(
                name: "IX_InconsistencyAuthorizations_ReasonId",
                table: "InconsistencyAuthorizations",
                column: "ReasonId");

            // Unique only where ClientId is set. Without the filter, SQL Server would treat every
            // NULL as an equal key and allow just one row with no ClientId.
            migrationBuilder.CreateIndex(
                name: "IX_PunchEvidence_ClientId",
                table: "PunchEvidence",
                column: "ClientId",
                unique: true,
                filter: "[ClientId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_PunchEvidence_SiteId",
                table: "PunchEvidence",
                column: "SiteId");

            migrationBuilder.CreateIndex(
                name: "IX_PushCommands_DeviceId",
                table: "PushCommands",
                column: "DeviceId");

            // Within one rotation no two slots may share an Index. The filter leaves slots with a
            // null RotationId unconstrained, so any number of them may share an Index.
            migrationBuilder.CreateIndex(
                name: "IX_RotationSlots_RotationId_Index",
                table: "RotationSlots",
                columns: new[] { "RotationId", "Index" },
                unique: true,
                filter: "[RotationId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_RotationSlots_ShiftTemplateId",
                table: "RotationSlots",
                column: "ShiftTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleAssignments_DepartmentId",
                table: "ScheduleAssignments",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleAssignments_EmployeeId",
                table: "ScheduleAssignments",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleAssignments_RotationId",
                table: "ScheduleAssignments",
                column: "RotationId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleAssignments_ShiftTemplateId",
                table: "ScheduleAssignments",
                column: "ShiftTemplateId");

            // Last index of Up; the remaining foreign key columns were each given their own index
            // above so joins and delete checks on them can seek.
            migrationBuilder.CreateIndex(
                name: "IX_SiteAssignments_SiteId",
                table: "SiteAssignments",
                column: "SiteId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping starts with tables that only hold foreign keys and are referenced by
            // nothing, because SQL Server refuses to drop a table that a remaining foreign key
            // still references.
            migrationBuilder.DropTable(
                name: "Absences");

            migrationBuilder.DropTable(
                name: "AppUsers");

            migrationBuilder.DropTable(
                name: "AttendanceRules");

            migrationBuilder.DropTable(
                name: "BiometricTemplates");

            migrationBuilder.DropTable(
                name: "CompanySettings");

            migrationBuilder.DropTable(
                name: "DeviceGroupMembers");

            migrationBuilder.DropTable(
                name: "DeviceUsers");

            migrationBuilder.DropTable(
                name: "EmployeeDevices");

            migrationBuilder.DropTable(
                name: "EnrollmentOperations");

            migrationBuilder.DropTable(
                name: "Holidays");

            migrationBuilder.DropTable(
                name: "InconsistencyAuthorizations");

            migrationBuilder.DropTable(
                name: "LicenseRecords");

            migrationBuilder.DropTable(
                name: "MobileSettings");

            migrationBuilder.DropTable(
                name: "PunchEvidence");

            migrationBuilder.DropTable(
                name: "PushCommands");

            migrationBuilder.DropTable(
                name: "RotationSlots");

            migrationBuilder.DropTable(
                name: "ScheduleAssignments");

            migrationBuilder.DropTable(
                name: "SiteAssignments");

            // DeviceGroups can go only now, after DeviceGroupMembers and EmployeeDevices.
            migrationBuilder.DropTable(
                name: "DeviceGroups");

            migrationBuilder.DropTable(
                name: "AuthorizationReasons");

            // AttendanceLogs comes after PunchEvidence, whose key points at it.
            migrationBuilder.DropTable(
                name: "AttendanceLogs");

            // Employees follows Absences, BiometricTemplates, DeviceUsers and ScheduleAssignments,
            // all of which reference it.
            migrationBuilder.DropTable(
                name: "Employees");

            migrationBuilder.DropTable(
                name: "ShiftRotations");

            // ShiftTemplates waits until both RotationSlots and ScheduleAssignments are gone.
            migrationBuilder.DropTable(
                name: "ShiftTemplates");

            migrationBuilder.DropTable(
                name: "Sites");

            // Devices is dropped only after every table that referenced it: AttendanceLogs,
            // DeviceGroupMembers, DeviceUsers, EmployeeDevices and PushCommands.
            migrationBuilder.DropTable(
                name: "Devices");

            // Departments and Positions close the sequence because Employees and
            // ScheduleAssignments, which referenced them, are already dropped.
            migrationBuilder.DropTable(
                name: "Departments");

            migrationBuilder.DropTable(
                name: "Positions");
        }
    }
}
