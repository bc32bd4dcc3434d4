/*
 * Backs the user-editing form: it lists the app's user accounts, binds a single editor to the
 * selected row and saves through AppAccounts. A null Selected means the form is creating a new
 * account; picking a row copies that row's values into the form fields. Error properties refresh
 * as their source fields change, and the form's commands run inside _status.RunAsync and report
 * results through _status. After a save the list is reloaded and the saved user is selected again
 * by normalized user name.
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

/// <summary>Alta, edición y restablecimiento de contraseña de los usuarios de la app.</summary>
public partial class UsersViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;
    /// <summary>
    /// Compared with the edited row's user name so the signed-in user cannot lock themselves out.
    /// </summary>
    private readonly string _currentUserName;

    /// <summary>
    /// Null puts the editor in create mode; a row puts it in edit mode and enables password reset.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNew), nameof(CanResetPassword))]
    private AppUserRow? _selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UserNameError), nameof(HasUserNameError))]
    private string _userName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FullNameError), nameof(HasFullNameError))]
    private string _fullName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmployeeRole))]
    private RoleOption _role;

    [ObservableProperty] private string _employeeCode;
    [ObservableProperty] private bool _isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordError), nameof(HasPasswordError),
        nameof(Password2Error), nameof(HasPassword2Error))]
    private string _password;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Password2Error), nameof(HasPassword2Error))]
    private string _password2;

    public UsersViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status, string currentUserName)
    {
        _db = db;
        _status = status;
        _currentUserName = currentUserName;
        Rows = new ObservableCollection<AppUserRow>();
        _userName = "";
        _fullName = "";
        // Same default role that New() restores.
        _role = RoleOption.All[1];
        _employeeCode = "";
        _isActive = true;
        _password = "";
        _password2 = "";
        // Raises a change for RolesHelp each time L.Changed fires, so bound help text is read
        // again.
        L.Changed += () => OnPropertyChanged(nameof(RolesHelp));
    }

    public ObservableCollection<AppUserRow> Rows { get; }
    public IReadOnlyList<RoleOption> Roles => RoleOption.All;
    public bool IsEmployeeRole => Role.Role == AppRole.Employee;

    /// <summary>
    /// Only new accounts are checked, and blank input shows no error: "   " gives null until a
    /// visible character is typed.
    /// </summary>
    public string? UserNameError => IsNew && UserName.Trim().Length > 0
        ? AppAccounts.ValidateUserName(UserName) : null;

    public bool HasUserNameError => UserNameError is not null;

    /// <summary>
    /// Flags only text that is non-empty but all whitespace: "" gives null, "  " gives the message.
    /// </summary>
    public string? FullNameError => FullName.Length > 0 && FullName.Trim().Length == 0
        ? L.T("Escriba el nombre completo.") : null;

    public bool HasFullNameError => FullNameError is not null;

    public string? PasswordError => Password.Length > 0
        ? PasswordHasher.Weakness(Password) : null;

    public bool HasPasswordError => PasswordError is not null;

    /// <summary>
    /// Compares untrimmed text; an empty confirmation shows no mismatch yet.
    /// </summary>
    public string? Password2Error => Password2.Length > 0 && Password2 != Password
        ? L.T("Las contraseñas no coinciden.") : null;

    public bool HasPassword2Error => Password2Error is not null;

    public bool IsNew => Selected is null;
    public bool CanResetPassword => Selected is not null;

    public string RolesHelp => L.T("Administrador: todo. RR. HH.: empleados, enrolamiento, " +
        "horarios y reportes. Consulta: solo Hoy y Reportes.");

    /// <summary>
    /// A null selection returns early and leaves the fields as they are; New() clears them itself.
    /// First throws if no RoleOption matches the row's role.
    /// </summary>
    partial void OnSelectedChanged(AppUserRow? value)
    {
        if (value is null) return;
        UserName = value.UserName;
        FullName = value.FullName;
        Role = RoleOption.All.First(r => r.Role == value.Role);
        IsActive = value.IsActive;
        EmployeeCode = value.EmployeeId ?? "";
        Password = Password2 = "";
    }

    partial void OnEmployeeCodeChanged(string value)
    {
        // Only while creating an employee account: the user name follows the trimmed code, and the
        // name lookup is started without being awaited.
        if (Selected is not null || !IsEmployeeRole) return;
        UserName = value.Trim();
        _ = FillEmployeeNameAsync(value.Trim());
    }

    /// <summary>
    /// Leaves FullName untouched when no employee has that UserId.
    /// </summary>
    private async Task FillEmployeeNameAsync(string code)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var name = await ctx.Employees.AsNoTracking()
            .Where(e => e.UserId == code).Select(e => e.Name).FirstOrDefaultAsync();
        if (name is not null)
            FullName = name; // pre-rellena el nombre tomado de Personal
    }

    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var list = await ctx.AppUsers.AsNoTracking()
            .OrderBy(u => u.UserName)
            .Select(u => new AppUserRow(u.Id, u.UserName, u.FullName, u.Role, u.IsActive,
                u.LastLoginUtc, u.EmployeeId, u.MustChangePassword))
            .ToListAsync();
        // Captures the selected Id before the rows are replaced, then re-selects that user; if the
        // user is gone, Selected becomes null and the editor switches to create mode.
        var sel = Selected?.Id;
        Rows.Clear();
        foreach (var r in list) Rows.Add(r);
        Selected = Rows.FirstOrDefault(r => r.Id == sel);
    }

    [RelayCommand]
    private void New()
    {
        Selected = null;
        UserName = FullName = Password = Password2 = EmployeeCode = "";
        Role = RoleOption.All[1];
        IsActive = true;
    }

    [RelayCommand]
    private Task SaveAsync() => _status.RunAsync(async () =>
    {
        await using var ctx = await _db.CreateDbContextAsync();
        string? error;
        string name;
        if (Selected is null)
        {
            // The password pair is checked only on create; updates never change the password.
            if (Password != Password2)
            {
                _status.Error(L.T("Las contraseñas no coinciden."));
                return;
            }
            // Employee accounts are linked to the trimmed employee code and must change their
            // password; other roles use CreateAsync's defaults.
            error = IsEmployeeRole
                ? await AppAccounts.CreateAsync(ctx, UserName, FullName, Password, Role.Role,
                    employeeId: EmployeeCode.Trim(), mustChange: true)
                : await AppAccounts.CreateAsync(ctx, UserName, FullName, Password, Role.Role);
        }
        else
        {
            // Stops the current user from deactivating themselves or leaving the admin role; the
            // match is an exact string comparison.
            if (Selected.UserName == _currentUserName && (!IsActive || Role.Role != AppRole.Admin))
            {
                _status.Error(L.T("No puede quitarse a sí mismo el rol de administrador ni desactivarse."));
                return;
            }
            // Only the full name, role and active flag are updated; edits to UserName or
            // EmployeeCode are not saved.
            error = await AppAccounts.UpdateAsync(ctx, Selected.Id, FullName, Role.Role, IsActive);
        }
        if (error is not null) { _status.Error(error); return; }
        // A new account has no Id in the form yet, so the normalized user name is used to find it
        // after the reload.
        name = AppAccounts.Normalize(UserName);
        Password = Password2 = "";
        await LoadAsync();
        // Re-selecting runs OnSelectedChanged, which refills the form from the saved row.
        Selected = Rows.FirstOrDefault(r => r.UserName == name);
        _status.Info(L.F("Usuario \"{0}\" guardado.", name));
    });

    [RelayCommand]
    private Task ResetPasswordAsync() => _status.RunAsync(async () =>
    {
        // A reset requires a selected row; checking password strength is left to SetPasswordAsync.
        if (Selected is null) return;
        if (Password != Password2) { _status.Error(L.T("Las contraseñas no coinciden.")); return; }
        await using var ctx = await _db.CreateDbContextAsync();
        var error = await AppAccounts.SetPasswordAsync(ctx, Selected.Id, Password);
        if (error is not null) { _status.Error(error); return; }
        Password = Password2 = "";
        _status.Info(L.F("Contraseña de \"{0}\" restablecida. Comuníquesela en persona.",
            Selected.UserName));
    });
}
