/*
 * Backs an editable list of authorization reasons: each reason has a code, a name, paid and active
 * flags, and the set of inconsistency kinds it applies to. LoadAsync fills Rows from the database,
 * ordered by code. Selecting a row copies that record into the editor properties. SaveAsync and
 * DeleteAsync write back through a fresh context each time, then reload the rows and raise
 * Changed. Id is the shared state that decides which record is edited: 0 means a new reason.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Catálogo de motivos de autorización, editable.</summary>
public partial class AuthorizationReasonsViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;
    /// <summary>
    /// Called with a title, a message and a button label; deletion goes ahead only when it returns
    /// true.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> _confirm;

    [ObservableProperty] private ReasonRow? _selected;
    [ObservableProperty] private int _id;
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _name = "";
    /// <summary>
    /// Every editor flag starts true, so a new reason is paid, active and applies to every
    /// inconsistency kind until unchecked; New restores these same defaults.
    /// </summary>
    [ObservableProperty] private bool _isPaid = true;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private bool _late = true;
    [ObservableProperty] private bool _earlyLeave = true;
    [ObservableProperty] private bool _incomplete = true;
    [ObservableProperty] private bool _pause = true;
    [ObservableProperty] private bool _pauseOutside = true;
    [ObservableProperty] private bool _absence = true;
    [ObservableProperty] private bool _overtime = true;

    public AuthorizationReasonsViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status,
        Func<string, string, string, Task<bool>> confirm)
    {
        _db = db;
        _status = status;
        _confirm = confirm;
    }

    public ObservableCollection<ReasonRow> Rows { get; } = [];

    /// <summary>
    /// Raised and awaited only after a successful save or delete, once the rows have been reloaded.
    /// </summary>
    public event Func<Task>? Changed;

    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var data = await ctx.AuthorizationReasons.AsNoTracking().OrderBy(r => r.Code).ToListAsync();
        // The list is rebuilt from scratch on each load rather than patched, so rows for deleted
        // or edited reasons never linger.
        Rows.Clear();
        foreach (var r in data)
        {
            Rows.Add(new ReasonRow(r.Id, r.Code, r.Name, r.IsPaid ? L.T("Con goce") : L.T("Sin goce"),
                AppliesText(r.AppliesTo), r.IsActive ? L.T("Sí") : L.T("No")));
        }
    }

    /// <summary>
    /// The abbreviations always come out in this fixed order, whatever order the flags were set in:
    /// Late|Pause gives "ET, PA", and None gives an empty string.
    /// </summary>
    public static string AppliesText(InconsistencyKinds k)
    {
        var parts = new List<string>();
        if (k.HasFlag(InconsistencyKinds.Late)) { parts.Add("ET"); }
        if (k.HasFlag(InconsistencyKinds.EarlyLeave)) { parts.Add("SA"); }
        if (k.HasFlag(InconsistencyKinds.Incomplete)) { parts.Add("IN"); }
        if (k.HasFlag(InconsistencyKinds.Pause)) { parts.Add("PA"); }
        if (k.HasFlag(InconsistencyKinds.PauseOutsideShift)) { parts.Add("PAFJ"); }
        if (k.HasFlag(InconsistencyKinds.Absence)) { parts.Add("AU"); }
        if (k.HasFlag(InconsistencyKinds.Overtime)) { parts.Add("EX"); }
        return string.Join(", ", parts);
    }

    private async Task LoadEditorAsync(int id)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var r = await ctx.AuthorizationReasons.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        // An id that no longer exists leaves the editor showing whatever it held before.
        if (r is null)
        {
            return;
        }
        Id = r.Id;
        Code = r.Code;
        Name = r.Name;
        IsPaid = r.IsPaid;
        IsActive = r.IsActive;
        Late = r.AppliesTo.HasFlag(InconsistencyKinds.Late);
        EarlyLeave = r.AppliesTo.HasFlag(InconsistencyKinds.EarlyLeave);
        Incomplete = r.AppliesTo.HasFlag(InconsistencyKinds.Incomplete);
        Pause = r.AppliesTo.HasFlag(InconsistencyKinds.Pause);
        PauseOutside = r.AppliesTo.HasFlag(InconsistencyKinds.PauseOutsideShift);
        Absence = r.AppliesTo.HasFlag(InconsistencyKinds.Absence);
        Overtime = r.AppliesTo.HasFlag(InconsistencyKinds.Overtime);
    }

    partial void OnSelectedChanged(ReasonRow? value)
    {
        if (value is not null)
        {
            // Fire-and-forget, so the editor fills in after the selection event has returned; a
            // null selection, such as the one New sets, leaves the editor untouched.
            _ = LoadEditorAsync(value.Id);
        }
    }

    [RelayCommand]
    private void New()
    {
        Selected = null;
        Id = 0;
        Code = "";
        Name = "";
        IsPaid = true;
        IsActive = true;
        Late = EarlyLeave = Incomplete = Pause = PauseOutside = Absence = Overtime = true;
    }

    [RelayCommand]
    private Task SaveAsync() => _status.RunAsync(async () =>
    {
        // The code is normalised before it is checked or compared: " et1 " becomes "ET1", which
        // has length 3 and passes the 1–12 limit.
        var code = Code.Trim().ToUpperInvariant();
        var name = Name.Trim();
        if (code.Length is 0 or > 12)
        {
            _status.Error(L.T("El código es obligatorio (máximo 12 caracteres)."));
            return;
        }
        if (name.Length is 0 or > 100)
        {
            _status.Error(L.T("El nombre es obligatorio (máximo 100 caracteres)."));
            return;
        }
        if (Applies == InconsistencyKinds.None)
        {
            _status.Error(L.T("Marque al menos un tipo de inconsistencia."));
            return;
        }
        await using var ctx = await _db.CreateDbContextAsync();
        // The current record is excluded from the duplicate check, so saving an existing reason
        // without changing its code does not flag itself.
        if (await ctx.AuthorizationReasons.AnyAsync(r => r.Code == code && r.Id != Id))
        {
            _status.Error(L.F("Ya existe \"{0}\".", code));
            return;
        }
        // An Id of 0 creates a new entity; any other value loads the tracked entity so that only
        // its fields are updated.
        var r = Id == 0 ? new AuthorizationReason() : await ctx.AuthorizationReasons.FirstAsync(x => x.Id == Id);
        r.Code = code;
        r.Name = name;
        r.IsPaid = IsPaid;
        r.IsActive = IsActive;
        r.AppliesTo = Applies;
        if (Id == 0)
        {
            ctx.AuthorizationReasons.Add(r);
        }
        await ctx.SaveChangesAsync();
        // Takes the key produced by the save, so saving a new reason again updates it instead of
        // inserting a duplicate.
        Id = r.Id;
        await Audit.WriteAsync(ctx, "Catalog", L.F("Motivo {0} guardado.", code), null, null);
        await LoadAsync();
        if (Changed is not null)
        {
            await Changed();
        }
        _status.Info(L.F("Motivo {0} guardado.", code));
    });

    /// <summary>
    /// Each ticked box adds its own flag: ticking only Late and Overtime gives Late|Overtime, and
    /// ticking nothing gives None, which SaveAsync rejects.
    /// </summary>
    private InconsistencyKinds Applies =>
        (Late ? InconsistencyKinds.Late : 0) | (EarlyLeave ? InconsistencyKinds.EarlyLeave : 0) |
        (Incomplete ? InconsistencyKinds.Incomplete : 0) | (Pause ? InconsistencyKinds.Pause : 0) |
        (PauseOutside ? InconsistencyKinds.PauseOutsideShift : 0) | (Absence ? InconsistencyKinds.Absence : 0) |
        (Overtime ? InconsistencyKinds.Overtime : 0);

    [RelayCommand]
    private Task DeleteAsync() => _status.RunAsync(async () =>
    {
        if (Id == 0)
        {
            return;
        }
        await using var ctx = await _db.CreateDbContextAsync();
        // A reason already used by authorizations cannot be deleted. The check runs before the
        // confirmation, so the user is never asked about a delete that would be refused.
        if (await ctx.InconsistencyAuthorizations.AnyAsync(a => a.ReasonId == Id))
        {
            _status.Error(L.T("El motivo tiene autorizaciones: desactívelo en lugar de eliminarlo."));
            return;
        }
        if (!await _confirm(L.T("Eliminar motivo"), L.F("¿Eliminar el motivo {0}?", Code), L.T("Eliminar")))
        {
            return;
        }
        // Deletes straight in the database without loading the entity into the context.
        await ctx.AuthorizationReasons.Where(r => r.Id == Id).ExecuteDeleteAsync();
        await Audit.WriteAsync(ctx, "Catalog", L.F("Motivo {0} eliminado.", Code), null, null);
        // Resets the editor to a blank new reason, so Id no longer points at the deleted record.
        New();
        await LoadAsync();
        if (Changed is not null)
        {
            await Changed();
        }
    });
}
