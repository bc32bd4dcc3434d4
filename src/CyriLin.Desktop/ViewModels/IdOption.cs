using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Opción con identificador para mostrarla en un combo; sin identificador, el nombre se traduce.</summary>
public sealed record IdOption(int? Id, string Name)
{
    /// <summary>Nombre pintado.</summary>
    public override string ToString() => Id is null ? L.T(Name) : Name;
}
