namespace CyriLin.Core.Entities;

/// <summary>The application user signed in, recorded as the author of what is saved.</summary>
public static class CurrentActor
{
    public static string? UserName { get; set; }

    public static AppRole? Role { get; set; }
}
