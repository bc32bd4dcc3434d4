using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;
namespace CyriLin.Enrollment.Import;
/// <summary>Una fila del archivo de usuarios, ya validada y resuelta.</summary>
public sealed record ImportRow(
    int Line, string Code, string Name, string Card, string Password, UserPrivilege Privilege,
    ImportAction Action, string? Error, string? Warning = null,
    string? Department = null, string? Position = null, IReadOnlyList<string>? DeviceNames = null,
    IReadOnlyList<string>? GroupNames = null)
{
    /// <summary>Dispositivos que recibirán este usuario (nombres o grupos entre corchetes) o cadena vacía: el archivo manda.</summary>
    public string DevicesText
    {
        get
        {
            var parts = new List<string>();
            // Null lists count as empty. Names come first, then groups in brackets, e.g. ["A"] and
            // ["G"] give "A, [G]".
            parts.AddRange(DeviceNames ?? []);
            parts.AddRange((GroupNames ?? []).Select(g => "[" + g + "]"));
            return string.Join(", ", parts);
        }
    }
    /// <summary>
    /// Any action other than New or Update is shown as an error.
    /// </summary>
    public string ActionText => Action switch { ImportAction.New => L.T("Nuevo"), ImportAction.Update => L.T("Actualizar"), _ => L.T("Error") };
    public bool IsError => Action == ImportAction.Error;
    public string PrivilegeText => EmployeeImport.PrivilegeName(Privilege);
    /// <summary>Detalle de una fila a mostrar: el error si lo hay; si no, un aviso (no bloquea).</summary>
    public string Detail => Error ?? Warning ?? "";
}
