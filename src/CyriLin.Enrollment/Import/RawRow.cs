namespace CyriLin.Enrollment.Import;
/// <summary>Fila cruda leída del archivo, con todos los campos como texto; el departamento, el cargo, los dispositivos y los grupos son opcionales.</summary>
public sealed record RawRow(int Line, string Code, string Name, string Card, string Password, string Privilege, string Department = "", string Position = "", string Devices = "", string Groups = "");
