namespace CyriLin.Contracts;

/// <summary>Inicio de sesión con usuario y contraseña.</summary>
public sealed record LoginRequest(string UserName, string Password);

/// <summary>Token de la sesión y los datos del usuario que la abrió.</summary>
public sealed record LoginResponse(
    string Token,
    DateTime ExpiresAtUtc,
    string UserName,
    string FullName,
    string Role,
    bool MustChangePassword,
    string? EmployeeId);

/// <summary>Usuario de la sesión actual, tomado del token.</summary>
public sealed record MeResponse(
    string UserName,
    string FullName,
    string Role,
    string? EmployeeId,
    bool MustChangePassword);

/// <summary>Cambio de la propia contraseña.</summary>
public sealed record ChangePasswordRequest(string? CurrentPassword, string? NewPassword);
