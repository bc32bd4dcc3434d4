/*
 * Backs an employee edit form. LoadAsync fills the department and position options and the
 * checkable groups and devices from the database, then copies a stored employee into the bound
 * properties. SaveAsync checks the input through ValidateAsync, writes the employee row, replaces
 * its group and device assignments, and writes an audit entry. EditingId, set by LoadAsync,
 * decides between creating and updating. LoadAsync appends to the collections without clearing
 * them, so a second call on the same instance would duplicate every entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyriLin.Core;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Security;
using CyriLin.Enrollment.Services;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Edición de empleados: código, número de tarjeta, nombre, departamento,
/// cargo, y los grupos de relojes y relojes a los que está asignado.
/// </summary>
public partial class EmployeeEditViewModel : ObservableObject
{
    public string? EditingId { get; private set; }
    public bool IsNew => EditingId is null;
    public string Title => IsNew ? L.T("Nuevo empleado") : L.F("Editar empleado {0}", EditingId!);
    public bool HasError => !string.IsNullOrEmpty(Error);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _name = "";
    /// <summary>Número de tarjeta. Vacía = sin tarjeta.</summary>
    [ObservableProperty] private string _card = "";

    /// <summary>Sin departamento = null.</summary>
    public static readonly IdOption NoDepartment = new(null, "(Sin departamento)");
    /// <summary>Cargo vacío = null.</summary>
    public static readonly IdOption NoPosition = new(null, "(Sin cargo)");

    public ObservableCollection<IdOption> DepartmentOptions { get; } = new() { NoDepartment };
    public ObservableCollection<IdOption> PositionOptions { get; } = new() { NoPosition };

    [ObservableProperty] private IdOption _department = NoDepartment;
    [ObservableProperty] private IdOption _position = NoPosition;
    public ObservableCollection<CheckItem> Groups { get; } = new();
    /// <summary>Relojes activos que se pueden asignar al empleado.</summary>
    public ObservableCollection<CheckItem> Devices { get; } = new();

    /// <summary>Relojes devueltos por DeviceAssignments.SetAsync en el último guardado.</summary>
    public IReadOnlyList<int> LeavingDevices { get; private set; } = Array.Empty<int>();

    public async Task LoadAsync(CyriLinDbContext ctx, string? userId)
    {
        EditingId = userId;

        var depts = await ctx.Departments.AsNoTracking().OrderBy(d => d.Name).ToListAsync();
        foreach (var d in depts)
        {
            // Inactive departments are skipped unless the employee being edited belongs to one, so
            // an existing assignment stays selectable. For a new employee every inactive
            // department is skipped. Each inactive department costs one extra query.
            if (!d.IsActive && (userId is null
                || !await ctx.Employees.AnyAsync(e => e.UserId == userId && e.DepartmentId == d.Id))) continue;
            DepartmentOptions.Add(new IdOption(d.Id, d.Name));
        }
        var positions = await ctx.Positions.AsNoTracking().OrderBy(p => p.Name).ToListAsync();
        foreach (var p in positions)
        {
            if (!p.IsActive && (userId is null
                || !await ctx.Employees.AnyAsync(e => e.UserId == userId && e.PositionId == p.Id))) continue;
            PositionOptions.Add(new IdOption(p.Id, p.Name));
        }

        // A new employee has no assignment rows, so the empty list leaves every box unchecked.
        var byEmp = userId is null
            ? new List<EmployeeDevice>()
            : await ctx.EmployeeDevices.AsNoTracking()
                .Where(x => x.EmployeeId == userId).ToListAsync();

        var groups = await ctx.DeviceGroups.AsNoTracking().OrderBy(g => g.Name)
            .Select(g => new { g.Id, g.Name, N = g.Members.Count }).ToListAsync();
        // A group is checked when any of this employee's EmployeeDevice rows has its GroupId. The
        // subtitle shows the member count, so three members give "3 reloj(es)".
        foreach (var g in groups)
            Groups.Add(new CheckItem(g.Id, g.Name, L.F("{0} reloj(es)", g.N))
            {
                IsChecked = byEmp.Any(x => x.GroupId == g.Id)
            });

        var devices = await ctx.Devices.AsNoTracking()
            .Where(d => d.IsActive)        // los inactivos no se pueden asignar
            .OrderBy(d => d.Name).ToListAsync();
        // Only active devices are listed, so an assignment to an inactive device gets no checkbox
        // here.
        foreach (var d in devices)
            Devices.Add(new CheckItem(d.Id, d.Name, d.Host)
            {
                IsChecked = byEmp.Any(x => x.DeviceId == d.Id)
            });

        if (userId is not null)
        {
            var emp = await ctx.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.UserId == userId);
            if (emp is not null)
            {
                Code = emp.UserId;
                Name = emp.Name;
                Card = emp.CardNumber ?? "";
                // If the stored department is not among the options, the selection falls back to
                // the no-department entry. Its Id is null, and that is what SaveAsync writes.
                Department = DepartmentOptions.FirstOrDefault(o => o.Id == emp.DepartmentId) ?? NoDepartment;
                Position   = PositionOptions.FirstOrDefault(o => o.Id == emp.PositionId) ?? NoPosition;
            }
        }
        // Title and IsNew are computed from EditingId, which raises no change notification of its
        // own, so both are raised here.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsNew));
    }

    public async Task<string?> ValidateAsync(CyriLinDbContext ctx)
    {
        var code = Code.Trim();
        // The length test runs on the trimmed code: an empty code is rejected, and so is a
        // 25-character one.
        if (code.Length is 0 or > 24)
            return L.T("El código es obligatorio (máximo 24 caracteres).");
        if (string.IsNullOrWhiteSpace(Name))
            return L.T("El nombre es obligatorio.");
        // Only new employees are checked for a taken code. On edit, SaveAsync keeps the stored
        // UserId.
        if (IsNew && await ctx.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.UserId == code) is { } dup)
            return L.F("Ya existe un empleado con el código {0} ({1}).", code, dup.Name);

        var card = Card.Trim();
        var cardErr = CardRules.FormatError(card);
        if (cardErr is not null) return cardErr;
        // The owner lookup runs only when a card was entered, and it gets this employee's code
        // along with the card.
        if (card.Length > 0)
        {
            // Una tarjeta es de una sola persona.
            var owner = await CardRules.FindOwnerAsync(ctx, card, code);
            if (owner is not null)
                return L.F("La tarjeta {0} ya es de {1} — {2}. Cada tarjeta debe ser de una sola persona.",
                    card, owner.UserId, owner.Name);
        }
        return null;
    }

    /// <summary>Valida y escribe el empleado y sus asignaciones a grupos y
    /// relojes, y deja el rastro de alta/modificación en la auditoría.</summary>
    public async Task<bool> SaveAsync(CyriLinDbContext ctx)
    {
        Error = await ValidateAsync(ctx);
        if (Error is not null) return false;

        var code = Code.Trim();
        var card = Card.Trim();
        // When editing, the tracked entity is found by EditingId. If the employee is new, or the
        // row is missing, a new active Employee keyed by the trimmed Code is added instead.
        var emp = IsNew ? null : await ctx.Employees.FirstOrDefaultAsync(e => e.UserId == EditingId);
        emp ??= ctx.Employees.Add(new Employee { UserId = code, IsActive = true }).Entity;
        emp.Name = Name.Trim();
        // An empty card is stored as null. The "none" department and position entries also carry a
        // null Id.
        emp.CardNumber = card.Length == 0 ? null : card;
        emp.DepartmentId = Department.Id;
        emp.PositionId = Position.Id;
        emp.UpdatedUtc = DateTime.UtcNow;

        await ctx.SaveChangesAsync();
        // The code is re-read from the entity. On edit, a changed Code field is never applied to
        // UserId, so assignments and the audit entry use the stored key.
        code = emp.UserId;

        // Only checked items are passed. The device ids returned by SetAsync are kept in
        // LeavingDevices for the caller.
        LeavingDevices = await DeviceAssignments.SetAsync(ctx, code,
            Devices.Where(d => d.IsChecked).Select(d => d.Id),
            Groups.Where(g => g.IsChecked).Select(g => g.Id));
        // EditingId is not updated by the save, so IsNew still tells creation from update when
        // choosing the audit text.
        await Audit.WriteAsync(ctx, "EmployeeSave",
            IsNew ? L.F("Empleado {0} creado en la app.", code) : L.F("Empleado {0} actualizado en la app.", code),
            code);
        return true;
    }
}
