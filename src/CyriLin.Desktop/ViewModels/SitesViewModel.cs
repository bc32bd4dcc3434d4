/*
 * Backs a screen that lists mobile check-in sites (geofenced zones), edits one site at a time with
 * its department and employee assignments, and edits the global mobile app settings. LoadAsync
 * opens a fresh context and rebuilds the site rows, the active-employee cache, the department
 * checklist and the settings fields. It then restores the selection by id and refills the editor
 * through LoadSiteAsync. Picking a row triggers OnSelectedChanged, which loads that site into the
 * editor fields, while New clears them. The save, delete and settings commands run through the
 * status view model, validate input, write with their own context and add an audit entry; saving
 * and deleting also reload the list.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Mobile;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>"Sitios": catálogo de sitios de marcación móvil (zonas geocercadas) y
/// los ajustes globales de la app electrónica. Se asignan por
/// departamento o por persona desde la misma pantalla.</summary>
public partial class SitesViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> db;
    private readonly StatusViewModel status;
    /// <summary>
    /// Active employees only, filled by LoadCoreAsync. The search matches and the assigned list are
    /// both built from this list, so LoadSiteAsync shows only assignments whose employee is in it.
    /// </summary>
    private List<EmployeeOption> _employees = [];

    public SitesViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status)
    {
        this.db = db;
        this.status = status;
    }

    public ObservableCollection<SiteRow> Rows { get; } = [];
    public ObservableCollection<CheckOption> Departments { get; } = [];
    public ObservableCollection<EmployeeOption> AssignedEmployees { get; } = [];
    public ObservableCollection<EmployeeOption> EmployeeMatches { get; } = [];
    public IReadOnlyList<GeofenceModeOption> Modes => GeofenceModeOption.All;

    // ---------- Editor ----------

    [ObservableProperty] private SiteRow? _selected;
    [ObservableProperty] private int _id;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NameError), nameof(HasNameError))]
    private string _name = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CoordinatesError), nameof(HasCoordinatesError))]
    private string _coordinates = "";

    /// <summary>
    /// The same default is restored by New(); SaveAsync accepts only 20 to 5000 metres.
    /// </summary>
    [ObservableProperty] private decimal? _radius = 150m;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string _employeeSearch = "";
    [ObservableProperty] private EmployeeOption? _employeeToAdd;
    [ObservableProperty] private EmployeeOption? _assignedSelected;

    // ---------- Ajustes de la app móvil ----------

    [ObservableProperty] private bool _photoRequired;
    /// <summary>
    /// Placeholder until LoadCoreAsync replaces it with the stored mode.
    /// </summary>
    [ObservableProperty] private GeofenceModeOption _mode = GeofenceModeOption.All[1];
    /// <summary>
    /// These defaults are overwritten on every successful load; SaveSettingsAsync limits accuracy
    /// to 0 to 5000 and hours to 1 to 720.
    /// </summary>
    [ObservableProperty] private decimal? _maxAccuracy = 100m;
    [ObservableProperty] private decimal? _offlineHours = 72m;

    // ---------- Validación (marcada al tocar un campo obligatorio) ----------

    private bool _touched;

    /// <summary>
    /// Returns null until _touched is set, so a blank editor shows no error before the user types.
    /// </summary>
    public string? NameError =>
        _touched && string.IsNullOrWhiteSpace(Name) ? L.T("Escriba el nombre del sitio.") : null;

    public bool HasNameError => NameError is not null;

    public string? CoordinatesError =>
        _touched && !Geofences.TryParseCoordinates(Coordinates, out _, out _)
            ? L.T("Escriba latitud y longitud, p. ej. 13.6929, -89.2182.")
            : null;

    public bool HasCoordinatesError => CoordinatesError is not null;

    /// <summary>
    /// The error properties are computed and do not notify when _touched changes, so each one is
    /// raised by hand.
    /// </summary>
    private void ResetValidation()
    {
        _touched = false;
        OnPropertyChanged(nameof(NameError));
        OnPropertyChanged(nameof(HasNameError));
        OnPropertyChanged(nameof(CoordinatesError));
        OnPropertyChanged(nameof(HasCoordinatesError));
    }

    /// <summary>Pregunta de confirmación, inyectada por la ventana (solo IU).</summary>
    public Func<string, string, string, Task<bool>>? ConfirmAsync { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLoadError))]
    private string? _loadError;

    /// <summary>
    /// Rows changes do not raise this property; LoadAsync raises it explicitly after every load
    /// attempt.
    /// </summary>
    public bool HasLoadError => !string.IsNullOrEmpty(LoadError);
    public bool IsEmpty => Rows.Count == 0;

    // ---------- Carga ----------

    public async Task LoadAsync()
    {
        // Any failure is caught and shown both in LoadError and in the status bar; success clears
        // a previous error.
        try
        {
            await LoadCoreAsync();
            LoadError = null;
        }
        catch (Exception ex)
        {
            LoadError = L.F("No se pudieron cargar los sitios: {0}", ex.GetBaseException().Message);
            status.Error(LoadError);
        }

        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private Task Reload() => LoadAsync();

    private async Task LoadCoreAsync()
    {
        // Each operation uses its own short-lived context; no-tracking queries suit these
        // read-only display rows.
        await using var ctx = await db.CreateDbContextAsync();

        var sites = await ctx.Sites.AsNoTracking()
            .Include(s => s.Assignments)
            .OrderBy(s => s.Name)
            .ToListAsync();

        // Captured before Rows is cleared and refilled, because the old row instance is gone
        // afterwards.
        var selectedId = Selected?.Id;
        Rows.Clear();
        foreach (var s in sites)
        {
            // For example, a site with two department assignments and one employee assignment
            // shows "2 depto(s), 1 empleado(s)", and a radius of 150 shows "150 m".
            Rows.Add(new SiteRow(
                s.Id,
                s.Name,
                Coords(s.Latitude, s.Longitude),
                $"{s.RadiusMeters:N0} m",
                L.F("{0} depto(s), {1} empleado(s)",
                    s.Assignments.Count(a => a.DepartmentId is not null),
                    s.Assignments.Count(a => a.EmployeeId is not null)),
                s.IsActive ? L.T("Sí") : L.T("No")));
        }

        _employees = await ctx.Employees.AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.Name)
            .Select(e => new EmployeeOption(e.UserId, e.Name, e.DepartmentId))
            .ToListAsync();

        var departments = await ctx.Departments.AsNoTracking()
            .OrderBy(d => d.Name)
            .Select(d => new { d.Id, d.Name })
            .ToListAsync();
        Departments.Clear();
        foreach (var d in departments)
        {
            Departments.Add(new CheckOption(d.Id, d.Name));
        }

        var settings = await Geofences.LoadSettingsAsync(ctx);
        PhotoRequired = settings.PhotoRequired;
        // First throws if the stored mode is not in the option list, which LoadAsync reports as a
        // load error.
        Mode = GeofenceModeOption.All.First(o => o.Mode == settings.GeofenceMode);
        MaxAccuracy = (decimal)settings.MaxAccuracyMeters;
        OfflineHours = (decimal)settings.OfflineHours;

        // Rows are rebuilt as new instances, so the selection is matched by id. If the site no
        // longer exists, New() clears the editor. Setting Selected does not notify when the new row
        // equals the old one, so the site is reloaded here as well.
        Selected = Rows.FirstOrDefault(r => r.Id == selectedId);
        if (Selected is null)
        {
            New();
        }
        else
        {
            await LoadSiteAsync(Selected.Id);
        }
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, so the comma only separates latitude
    /// from longitude. Up to six decimals are kept and trailing zeros dropped, giving for example
    /// "13.6929, -89.2182".
    /// </summary>
    private static string Coords(double lat, double lon) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{lat:0.######}, {lon:0.######}");

    private async Task LoadSiteAsync(int id)
    {
        await using var ctx = await db.CreateDbContextAsync();

        var s = await ctx.Sites.AsNoTracking()
            .Include(x => x.Assignments)
            .FirstOrDefaultAsync(x => x.Id == id);
        // OnSelectedChanged starts this load without awaiting it. If the user has since picked
        // another row, or the site is gone, the result is discarded so a slow load cannot
        // overwrite the editor.
        if (s is null || Selected?.Id != id)
        {
            return;
        }

        Id = s.Id;
        Name = s.Name;
        Coordinates = Coords(s.Latitude, s.Longitude);
        Radius = (decimal)s.RadiusMeters;
        IsActive = s.IsActive;
        // Must follow the field assignments, because setting Name and Coordinates marks the editor
        // as touched.
        ResetValidation();

        // Each department checkbox is ticked when its id appears in a department assignment;
        // assigned ids with no matching department are ignored.
        var depts = s.Assignments.Where(a => a.DepartmentId is not null)
            .Select(a => a.DepartmentId!.Value).ToHashSet();
        foreach (var d in Departments)
        {
            d.IsChecked = depts.Contains(d.Id);
        }

        var emps = s.Assignments.Where(a => a.EmployeeId is not null)
            .Select(a => a.EmployeeId!).ToHashSet();
        AssignedEmployees.Clear();
        foreach (var e in _employees.Where(e => emps.Contains(e.UserId)))
        {
            AssignedEmployees.Add(e);
        }
    }

    // ---------- Acciones ----------

    partial void OnEmployeeSearchChanged(string value)
    {
        // A blank or whitespace-only query clears the matches and leaves EmployeeToAdd unchanged.
        var filter = value.Trim();
        EmployeeMatches.Clear();
        if (filter.Length == 0)
        {
            return;
        }

        // The user id is matched as a case-sensitive substring and the name ignoring case. At most
        // 100 matches are listed, so typing "4" could match id "1042" or any name containing "4".
        foreach (var e in _employees
                     .Where(e => e.UserId.Contains(filter)
                                 || e.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
                     .Take(100))
        {
            EmployeeMatches.Add(e);
        }

        // Preselects the first match so Add works right after typing; no match sets it to null.
        EmployeeToAdd = EmployeeMatches.FirstOrDefault();
    }

    [RelayCommand]
    private void AddEmployee()
    {
        var emp = EmployeeToAdd;
        // Skips null and options already in the list, so pressing Add twice does not assign the
        // same entry twice.
        if (emp is not null && !AssignedEmployees.Contains(emp))
        {
            AssignedEmployees.Add(emp);
        }
    }

    [RelayCommand]
    private void RemoveEmployee()
    {
        var emp = AssignedSelected;
        if (emp is not null)
        {
            AssignedEmployees.Remove(emp);
        }
    }

    partial void OnSelectedChanged(SiteRow? value)
    {
        if (value is not null)
        {
            // Not awaited, so quick selection changes can start overlapping loads; the id check in
            // LoadSiteAsync keeps only the current one.
            _ = LoadSiteAsync(value.Id);
        }
    }

    [RelayCommand]
    private void New()
    {
        // Clearing the selection first is harmless, because OnSelectedChanged ignores null.
        Selected = null;
        Id = 0;
        Name = "";
        Coordinates = "";
        Radius = 150m;
        IsActive = true;
        ResetValidation();
        foreach (var d in Departments)
        {
            d.IsChecked = false;
        }

        AssignedEmployees.Clear();
    }

    /// <summary>
    /// Programmatic assignments in LoadSiteAsync and New also set the flag, which is why both call
    /// ResetValidation afterwards.
    /// </summary>
    partial void OnNameChanged(string value) => _touched = true;

    partial void OnCoordinatesChanged(string value) => _touched = true;

    /// <summary>Abre el sitio en OpenStreetMap para elegir las coordenadas exactas.</summary>
    [RelayCommand]
    private void OpenMap()
    {
        if (!Geofences.TryParseCoordinates(Coordinates, out var lat, out var lon))
        {
            status.Error(L.T("Escriba latitud y longitud, p. ej. 13.6929, -89.2182."));
            return;
        }

        // Invariant culture keeps dots in the coordinates so the URL's query and fragment parse
        // correctly; the fragment opens zoom level 18 centred on the marker.
        var url = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"https://www.openstreetmap.org/?mlat={lat}&mlon={lon}#map=18/{lat}/{lon}");
        try
        {
            // Shell execution lets the operating system open the URL with its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            status.Error(ex.GetBaseException().Message);
        }
    }

    [RelayCommand]
    private Task SaveAsync() => status.RunAsync(async () =>
    {
        var name = Name.Trim();
        // The length is checked after trimming, so a name of only spaces counts as empty.
        if (name.Length is < 1 or > 100)
        {
            status.Error(L.T("El nombre es obligatorio (máximo 100 caracteres)."));
            return;
        }

        if (!Geofences.TryParseCoordinates(Coordinates, out var lat, out var lon))
        {
            status.Error(L.T("Escriba latitud y longitud, p. ej. 13.6929, -89.2182."));
            return;
        }

        // The pattern also fails for null, so an empty radius field is rejected here.
        if (Radius is not (>= 20m and <= 5000m))
        {
            status.Error(L.T("El radio debe estar entre 20 y 5000 metros."));
            return;
        }

        var radius = Radius!.Value;

        await using var ctx = await db.CreateDbContextAsync();
        // Id is 0 for a new site, so the check then compares against every existing site.
        if (await ctx.Sites.AnyAsync(s => s.Name == name && s.Id != Id))
        {
            status.Error(L.F("Ya existe \"{0}\".", name));
            return;
        }

        // An existing site is loaded tracked with its assignments, so clearing the collection
        // below marks the old rows for removal.
        var site = Id == 0
            ? new Site()
            : await ctx.Sites.Include(s => s.Assignments).FirstAsync(s => s.Id == Id);

        site.Name = name;
        site.Latitude = lat;
        site.Longitude = lon;
        site.RadiusMeters = (double)radius;
        site.IsActive = IsActive;
        if (Id == 0)
        {
            ctx.Sites.Add(site);
        }

        // Las asignaciones se reemplazan enteras al guardar.
        site.Assignments.Clear();
        foreach (var d in Departments.Where(d => d.IsChecked))
        {
            site.Assignments.Add(new SiteAssignment { DepartmentId = d.Id });
        }

        foreach (var e in AssignedEmployees)
        {
            site.Assignments.Add(new SiteAssignment { EmployeeId = e.UserId });
        }

        // A new site receives its key only after saving, so Id is copied back here; later saves
        // then update the same row.
        await ctx.SaveChangesAsync();
        Id = site.Id;

        await Audit.WriteAsync(ctx, "Site",
            L.F("Sitio {0} guardado ({1}, radio {2:N0} m).", name, Coords(lat, lon), radius));

        // For a new site Selected was null during the reload, so the editor was cleared. Selecting
        // the fresh row afterwards reloads it into the editor.
        await LoadAsync();
        Selected = Rows.FirstOrDefault(r => r.Id == site.Id);
        status.Info(L.F("Sitio {0} guardado.", name));
    });

    [RelayCommand]
    private Task DeleteAsync() => status.RunAsync(async () =>
    {
        // An unsaved site has nothing to delete.
        if (Id == 0)
        {
            return;
        }

        // Without a confirmation delegate the deletion proceeds without asking.
        if (ConfirmAsync is not null
            && !await ConfirmAsync(L.T("Eliminar sitio"),
                L.F("¿Eliminar el sitio {0}? Las marcas ya registradas se conservan.", Name),
                L.T("Eliminar")))
        {
            return;
        }

        await using var ctx = await db.CreateDbContextAsync();

        // Las marcas ya registradas se conservan; se desligan de la zona antes
        // de borrar el sitio, para no dejar enlaces a una zona inexistente.
        await ctx.PunchEvidence.Where(p => p.SiteId == Id)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.SiteId, (int?)null));
        // These bulk statements run immediately rather than through SaveChanges, so the evidence
        // rows are detached before the site row disappears.
        await ctx.Sites.Where(s => s.Id == Id).ExecuteDeleteAsync();
        // Name still holds the deleted site's name here, because New() runs only afterwards.
        await Audit.WriteAsync(ctx, "Site", L.F("Sitio {0} eliminado.", Name));

        New();
        await LoadAsync();
    });

    [RelayCommand]
    private Task SaveSettingsAsync() => status.RunAsync(async () =>
    {
        // A null value fails the range pattern and is rejected.
        if (MaxAccuracy is not (>= 0m and <= 5000m))
        {
            status.Error(L.T("La precisión debe estar entre 0 (sin límite) y 5000 metros."));
            return;
        }

        var acc = MaxAccuracy!.Value;
        if (OfflineHours is not (>= 1m and <= 720m))
        {
            status.Error(L.T("Las horas sin conexión deben estar entre 1 y 720."));
            return;
        }

        // The cast to int below drops any fraction, so 24.5 hours are stored as 24.
        var hours = OfflineHours!.Value;

        await using var ctx = await db.CreateDbContextAsync();
        await Geofences.SaveSettingsAsync(ctx, new MobileSettings
        {
            PhotoRequired = PhotoRequired,
            GeofenceMode = Mode.Mode,
            MaxAccuracyMeters = (double)acc,
            OfflineHours = (int)hours,
        });

        await Audit.WriteAsync(ctx, "MobileSettings",
            L.F("Ajustes de la app móvil: foto {0}, fuera de zona: {1}, precisión {2:N0} m.",
                PhotoRequired ? L.T("obligatoria") : L.T("opcional"), Mode, acc));
        status.Info(L.T("Ajustes de la app móvil guardados."));
    });
}
