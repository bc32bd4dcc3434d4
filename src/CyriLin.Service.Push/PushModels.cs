namespace CyriLin.Service.Push;

/// <summary>Usuario enviado al dispositivo por el protocolo Push.</summary>
public sealed record PushUser(string Pin, string Name, int Privilege, string? Password, string? Card, string? Group, int? Verify = null);

/// <summary>Template entregado por el dispositivo de vuelta al servidor.</summary>
public sealed record PushTemplate(string Pin, string Kind, int Index, int Type, bool Valid, bool Duress, string Data,
    int MajorVersion = 0, int MinorVersion = 0);

/// <summary>Resultado de un comando Push.</summary>
public sealed record PushCommandResult(long Id, int ReturnCode, string Command);
