using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Fila de un catálogo: un Departamento o un Cargo. Las listas están localizadas en C#,
/// así que la fila se reconstruye cuando cambia el idioma (ver <see cref="CatalogRow.Lang"/>).</summary>
public sealed record CatalogRow(int Id, string Name, bool IsActive, int Employees)
{
    /// <summary>Columna "Activo" lista para mostrar (sí/no localizado).</summary>
    public string Active => IsActive ? L.T("Sí") : L.T("No");

    /// <summary>Idioma con el que se construyó la fila (toda construcción lo fija con <see cref="L.Language"/>).
    /// Entra en la igualdad, así que dos filas con el mismo contenido y distinto idioma no son iguales.</summary>
    public string Lang { get; init; } = L.Language;
}

/// <summary>Cuál de los dos catálogos maneja un <see cref="CatalogViewModel"/>.</summary>
public enum CatalogKind { Department, Position }

/// <summary>CRUD para un catálogo de Departamentos o de Cargos (un ABM compacto: ComboBox para elegir,
/// nombre + estado + Guardar/Nuevo/Eliminar). Los empleados se asignan desde Empleados.</summary>
public partial class CatalogViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;
    private readonly Func<string, string, string, Task<bool>> _confirm;

    [ObservableProperty]
    private CatalogRow? _selected;

    [ObservableProperty]
    private string _editName;

    [ObservableProperty]
    private bool _editActive;

    public CatalogViewModel(CatalogKind kind, IDbContextFactory<CyriLinDbContext> db, StatusViewModel status,
                            Func<string, string, string, Task<bool>> confirm)
    {
        _db = db; _status = status; _confirm = confirm;
        Kind = kind;
        Rows = new ObservableCollection<CatalogRow>();
        _editName = "";
        _editActive = true;
    }

    public CatalogKind Kind { get; }

    /// <summary>"Departamentos" / "Cargos".</summary>
    public string Title => Kind == CatalogKind.Department ? L.T("Departamentos") : L.T("Cargos");

    public ObservableCollection<CatalogRow> Rows { get; }

    /// <summary>Se dispara tras guardar/borrar en este catálogo (departamento o cargo), para que otras
    /// pantallas refresquen — p. ej. el ComboBox de departamento en Empleados, o la ventana Departamentos.</summary>
    public event Func<Task>? Changed;

    partial void OnSelectedChanged(CatalogRow? value)
    {
        EditName = value?.Name ?? "";
        EditActive = value?.IsActive ?? true;
    }

    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        // The employee count reflects load time and feeds the delete confirmation text.
        List<CatalogRow> list = Kind == CatalogKind.Department
            ? await ctx.Departments.AsNoTracking().OrderBy(d => d.Name).Select(d => new CatalogRow(d.Id, d.Name, d.IsActive, d.Employees.Count)).ToListAsync()
            : await ctx.Positions.AsNoTracking().OrderBy(d => d.Name).Select(d => new CatalogRow(d.Id, d.Name, d.IsActive, d.Employees.Count)).ToListAsync();

        // Keeps the selection across the reload. Assigning Selected runs OnSelectedChanged, which
        // replaces the edit fields with the stored values. If the row has disappeared, the editor
        // resets.
        int? sel = Selected?.Id;
        Rows.Clear(); foreach (var r in list) Rows.Add(r);
        Selected = Rows.FirstOrDefault(r => r.Id == sel);
    }

    [RelayCommand]
    private void New() { Selected = null; EditName = ""; EditActive = true; }

    [RelayCommand]
    private Task SaveAsync() => _status.RunAsync(async () =>
    {
        // Splits only on the space character, so runs of spaces collapse and the ends are trimmed:
        // "  Ventas   Norte " becomes "Ventas Norte". Tabs are kept.
        string name = string.Join(' ', EditName.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (name.Length == 0) { _status.Error(L.T("Escriba el nombre.")); return; }
        // The length limit applies after the spaces are collapsed.
        if (name.Length > 100) { _status.Error(L.T("El nombre admite hasta 100 caracteres.")); return; }
        // The duplicate check runs against the rows already loaded. It skips the selected row, so
        // changing only the case of its own name is allowed.
        if (Rows.Any(r => r.Id != Selected?.Id && string.Equals(r.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        { _status.Error(L.F("Ya existe \"{0}\".", name)); return; }

        await using var ctx = await _db.CreateDbContextAsync();
        int id;
        if (Kind == CatalogKind.Department)
        {
            // FirstAsync throws if the selected row no longer exists in the database.
            Department d = Selected == null ? new Department() : await ctx.Departments.FirstAsync(x => x.Id == Selected.Id);
            d.Name = name; d.IsActive = EditActive;
            if (Selected == null) ctx.Departments.Add(d);
            await ctx.SaveChangesAsync();
            // A new entity only gets its Id from SaveChanges, so the Id is read afterwards.
            id = d.Id;
        }
        else
        {
            Position p = Selected == null ? new Position() : await ctx.Positions.FirstAsync(x => x.Id == Selected.Id);
            p.Name = name; p.IsActive = EditActive;
            if (Selected == null) ctx.Positions.Add(p);
            await ctx.SaveChangesAsync();
            id = p.Id;
        }

        // LoadAsync reselects the previous Selected, which is null for a new entry. The next line
        // selects the saved row by id.
        await LoadAsync();
        Selected = Rows.FirstOrDefault(r => r.Id == id);
        _status.Info(L.F("\"{0}\" guardado.", name));
        // Uses the message just set by Info, so Info must run first.
        await Audit.WriteAsync(_db, "CatalogSave", _status.Message);
        // When several handlers are attached, only the task of the last one is awaited.
        if (Changed != null) await Changed();
    });

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Captures the row before the confirm dialog, since Selected can change while it is
        // awaited and New() clears it further down.
        var row = Selected;
        if (row == null) return;
        string msg = row.Employees > 0
            ? L.F("\"{0}\" tiene {1} empleado(s); quedarán sin asignar (no se borran). ¿Eliminar?", row.Name, row.Employees)
            : L.F("¿Eliminar \"{0}\"?", row.Name);
        // En un departamento borrar también quita sus horarios asignados: decirlo.
        if (Kind == CatalogKind.Department) msg += " " + L.T("También se quitan los horarios asignados al departamento.");
        if (!await _confirm(L.T("Eliminar"), msg, L.T("Eliminar"))) return;

        await _status.RunAsync(async () =>
        {
            await using var ctx = await _db.CreateDbContextAsync();
            if (Kind == CatalogKind.Department)
            {
                // Borrar el departamento NO debe borrar a los empleados (se dejan sin departamento más abajo).
                // Sí quita además los horarios que se le habían asignado (FK sin cascada: si no, al
                // guardar explota con una violación de la clave foránea y el error no lo entendería nadie).
                ctx.ScheduleAssignments.RemoveRange(ctx.ScheduleAssignments.Where(a => a.DepartmentId == row.Id));
                // Site assignments pointing to the department are removed as well.
                ctx.SiteAssignments.RemoveRange(ctx.SiteAssignments.Where(a => a.DepartmentId == row.Id));
                var d = await ctx.Departments.FindAsync(row.Id);
                if (d != null) ctx.Departments.Remove(d);
            }
            else { var p = await ctx.Positions.FindAsync(row.Id); if (p != null) ctx.Positions.Remove(p); }

            // EF no aplica esa anulación sola cuando la relación es sin tracking (p. ej. empleados ya
            // cargados con AsNoTracking): y la base (FK sin ON DELETE SET NULL) explota en el SaveChanges
            // porque siguen apuntándolo. Anular explícitamente sea cual sea el caso.
            var empleados = await ctx.Employees
                .Where(e => Kind == CatalogKind.Department ? e.DepartmentId == row.Id : e.PositionId == row.Id)
                .ToListAsync();
            foreach (var e in empleados)
            { if (Kind == CatalogKind.Department) e.DepartmentId = null; else e.PositionId = null; }

            await ctx.SaveChangesAsync();
            // Clears the selection before reloading, so the deleted id is not looked up and the
            // editor is emptied.
            New();
            await LoadAsync();
            _status.Info(L.F("\"{0}\" eliminado.", row.Name));
            await Audit.WriteAsync(_db, "CatalogDelete", _status.Message);
            if (Changed != null) await Changed();
        });
    }
}
