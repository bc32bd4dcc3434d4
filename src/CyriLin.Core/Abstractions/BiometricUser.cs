namespace CyriLin.Core.Abstractions;

/// <summary>A user as stored in the device's user table.</summary>
public sealed record BiometricUser(
    string UserId,
    string Name,
    int InternalId = 0,
    UserPrivilege Privilege = UserPrivilege.User,
    string? CardNumber = null,
    string? Password = null,
    string? Group = null)
{
    /// <summary>False for a user the device holds as disabled.</summary>
    public bool Enabled { get; init; } = true;
}
