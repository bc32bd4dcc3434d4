namespace CyriLin.Core.Entities;

/// <summary>Motivo con que se autoriza una inconsistencia.</summary>
public class AuthorizationReason
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsPaid { get; set; }
    public bool IsActive { get; set; }
    /// <summary>Tipos de inconsistencia a los que se puede aplicar.</summary>
    public InconsistencyKinds AppliesTo { get; set; }
}
