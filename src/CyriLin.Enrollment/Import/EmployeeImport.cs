using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Enrollment.Services;

namespace CyriLin.Enrollment.Import;

/// <summary>
/// Carga masiva de empleados desde .xlsx o .csv: leer, validar (vista previa) y guardar. Las
/// columnas van en este orden: Código, Nombre, Tarjeta, Contraseña, Privilegio, Departamento,
/// Cargo, Relojes, Grupos; la fila 1 son los encabezados.
/// </summary>
public static class EmployeeImport
{
    /// <summary>Largo máximo del nombre en el reloj.</summary>
    const int NameMax = 24;
    /// <summary>Largo máximo de departamento y cargo en la base.</summary>
    const int CatalogMax = 100;

    static readonly string[] Headers =
        ["Código", "Nombre", "Tarjeta", "Contraseña", "Privilegio", "Departamento", "Cargo", "Relojes", "Grupos"];

    /// <summary>Lee las filas del archivo (.csv por la extensión; si no, .xlsx). Las filas vacías se saltan.</summary>
    public static List<RawRow> Read(Stream stream, string fileName)
    {
        var lines = Path.GetExtension(fileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? ReadCsv(stream) : ReadXlsx(stream);
        return lines.Skip(1).Where(l => l.Cells.Any(c => c.Trim().Length > 0)).Select(l =>
        {
            string C(int i) => i < l.Cells.Length ? l.Cells[i].Trim() : "";
            return new RawRow(l.Line, C(0), C(1), C(2), C(3), C(4), C(5), C(6), C(7), C(8));
        }).ToList();
    }

    static List<(int Line, string[] Cells)> ReadXlsx(Stream stream)
    {
        var copy = new MemoryStream();
        stream.CopyTo(copy);
        using var wb = new XLWorkbook(copy);
        return wb.Worksheet(1).RowsUsed().Select(r => (r.RowNumber(), Enumerable.Range(1, Headers.Length)
            .Select(i => r.Cell(i).Value.ToString(CultureInfo.InvariantCulture)).ToArray())).ToList();
    }

    /// <summary>Separador coma, o punto y coma cuando la fila de encabezados tiene más de esos; comillas dobles como en Excel.</summary>
    static List<(int Line, string[] Cells)> ReadCsv(Stream stream)
    {
        using var reader = new StreamReader(stream);
        var lines = new List<(int, string[])>();
        var sep = ',';
        for (var (n, line) = (1, reader.ReadLine()); line != null; n++, line = reader.ReadLine())
        {
            if (n == 1 && line.Count(c => c == ';') > line.Count(c => c == ',')) sep = ';';
            var cells = new List<string>();
            var cell = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') cell.Append(line[++i]);
                else if (line[i] == '"') quoted = !quoted;
                else if (line[i] == sep && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
                else cell.Append(line[i]);
            }
            cells.Add(cell.ToString());
            lines.Add((n, cells.ToArray()));
        }
        return lines;
    }

    /// <summary>
    /// Valida cada fila. <paramref name="codes"/> son los códigos ya en la base (fila a actualizar);
    /// <paramref name="cardOwners"/> da, por tarjeta, el código del empleado que ya la tiene.
    /// Solo se informa el primer error de cada fila.
    /// </summary>
    public static IReadOnlyList<ImportRow> Validate(IReadOnlyList<RawRow> raw, IReadOnlySet<string> codes,
        IEnumerable<string> deviceNames, IEnumerable<string> groupNames, IReadOnlyDictionary<string, string> cardOwners)
    {
        var devices = deviceNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var groups = groupNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var codeLines = new Dictionary<string, int>();
        var cardLines = new Dictionary<string, int>();
        var rows = new List<ImportRow>();
        foreach (var r in raw)
        {
            var name = r.Name.Length > NameMax ? r.Name[..NameMax] : r.Name;
            var privilege = r.Privilege.Length == 0 ? UserPrivilege.User
                : Enum.GetValues<UserPrivilege>().Cast<UserPrivilege?>().FirstOrDefault(p =>
                    r.Privilege.Equals(PrivilegeName(p!.Value), StringComparison.OrdinalIgnoreCase)
                    || r.Privilege.Equals(p.ToString(), StringComparison.OrdinalIgnoreCase));
            var rowDevices = Names(r.Devices);
            var rowGroups = Names(r.Groups);
            var error =
                r.Code.Length == 0 ? L.T("Falta el código.")
                : !r.Code.All(char.IsAsciiDigit) ? L.T("El código debe tener solo dígitos.")
                : r.Code.Length > 9 ? L.T("El código admite hasta 9 dígitos.")
                : codeLines.TryGetValue(r.Code, out var codeLine) ? L.F("Código repetido (ya está en la fila {0}).", codeLine)
                : name.Length == 0 ? L.T("Falta el nombre.")
                : r.Card.Length > 0 && !(ulong.TryParse(r.Card, NumberStyles.None, CultureInfo.InvariantCulture, out var cardNumber) && cardNumber > 0)
                    ? L.T("La tarjeta debe ser numérica.")
                : r.Card.Length > 0 && cardOwners.TryGetValue(r.Card, out var owner) && owner != r.Code
                    ? L.F("La tarjeta ya es del empleado {0}.", owner)
                : r.Card.Length > 0 && cardLines.TryGetValue(r.Card, out var cardLine)
                    ? L.F("Tarjeta repetida (ya está en la fila {0}).", cardLine)
                : r.Password.Length > 8 || !r.Password.All(char.IsAsciiDigit)
                    ? L.T("La contraseña debe ser numérica, de hasta 8 dígitos.")
                : privilege is null ? L.F("Privilegio no válido: \"{0}\" (use {1}).", r.Privilege,
                    string.Join(", ", Enum.GetValues<UserPrivilege>().Select(PrivilegeName)))
                : r.Department.Length > CatalogMax || r.Position.Length > CatalogMax
                    ? L.F("Departamento y cargo admiten hasta {0} caracteres.", CatalogMax)
                : rowDevices.FirstOrDefault(d => !devices.Contains(d)) is { } device ? L.F("No existe el reloj \"{0}\".", device)
                : rowGroups.FirstOrDefault(g => !groups.Contains(g)) is { } group ? L.F("No existe el grupo de relojes \"{0}\".", group)
                : null;
            codeLines.TryAdd(r.Code, r.Line);
            if (r.Card.Length > 0) cardLines.TryAdd(r.Card, r.Line);

            var warnings = new List<string>();
            if (name.Length < r.Name.Length) warnings.Add(L.F("Nombre recortado a {0} caracteres.", NameMax));
            if (privilege == UserPrivilege.Admin) warnings.Add(L.T("Será administrador del reloj."));
            rows.Add(new ImportRow(r.Line, r.Code, name, r.Card, r.Password, privilege ?? UserPrivilege.User,
                error is not null ? ImportAction.Error : codes.Contains(r.Code) ? ImportAction.Update : ImportAction.New,
                error, warnings.Count > 0 ? string.Join(" ", warnings) : null,
                r.Department.Length > 0 ? r.Department : null, r.Position.Length > 0 ? r.Position : null,
                rowDevices, rowGroups));
        }
        return rows;
    }

    static List<string> Names(string text) =>
        text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Guarda las filas: crea o actualiza cada empleado, su departamento y cargo (se crean si no
    /// existen) y sus relojes y grupos (el archivo manda: sin ninguno, va a todos). Con una sola
    /// fila en error no guarda nada.
    /// </summary>
    public static async Task<(int inserted, int updated)> ApplyAsync(DbContext db, IReadOnlyList<ImportRow> rows,
        CancellationToken ct = default)
    {
        var errors = rows.Count(r => r.IsError);
        if (errors > 0)
            throw new InvalidOperationException(L.F("El archivo tiene {0} fila(s) con error; no se guardó nada.", errors));

        var devices = await db.Set<Device>().Select(d => new { d.Id, d.Name }).ToListAsync(ct);
        var groups = await db.Set<DeviceGroup>().Select(g => new { g.Id, g.Name }).ToListAsync(ct);
        int inserted = 0, updated = 0;
        foreach (var r in rows)
        {
            var emp = await db.Set<Employee>().FirstOrDefaultAsync(e => e.UserId == r.Code, ct);
            if (emp is null)
            {
                emp = db.Set<Employee>().Add(new Employee { UserId = r.Code }).Entity;
                inserted++;
            }
            else
            {
                updated++;
            }
            emp.Name = r.Name;
            emp.CardNumber = r.Card.Length > 0 ? r.Card : null;
            emp.Password = r.Password.Length > 0 ? r.Password : null;
            emp.Privilege = r.Privilege;
            emp.UpdatedUtc = DateTime.UtcNow;
            if (r.Department is { } dn)
                emp.Department = await db.Set<Department>().FirstOrDefaultAsync(x => x.Name == dn, ct)
                    ?? new Department { Name = dn, IsActive = true };
            if (r.Position is { } pn)
                emp.Position = await db.Set<Position>().FirstOrDefaultAsync(x => x.Name == pn, ct)
                    ?? new Position { Name = pn, IsActive = true };
            // Saves this row, so a department created here is found by the next rows.
            await DeviceAssignments.SetAsync(db, r.Code,
                devices.Where(d => (r.DeviceNames ?? []).Contains(d.Name, StringComparer.OrdinalIgnoreCase)).Select(d => d.Id),
                groups.Where(g => (r.GroupNames ?? []).Contains(g.Name, StringComparer.OrdinalIgnoreCase)).Select(g => g.Id), ct);
        }
        return (inserted, updated);
    }

    /// <summary>Plantilla .xlsx: encabezados con su indicación como comentario, y una fila de ejemplo.</summary>
    public static void WriteTemplate(Stream stream)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(L.T("Empleados"));
        string[] hints =
        [
            L.T("Obligatorio. Solo dígitos (máx. 9), sin repetir."), L.F("Obligatorio, hasta {0} caracteres.", NameMax),
            L.T("Opcional"), L.T("Opcional. Solo dígitos, hasta 8."),
            L.T("Usuario (por defecto), Registrador, Supervisor o Administrador."),
            L.T("Opcional. Si no existe, se crea."), L.T("Opcional. Si no existe, se crea."),
            L.T("Opcional. Nombres de relojes separados por coma; vacío = todos los relojes."),
            L.T("Opcional. Grupos de relojes separados por coma (p. ej. Planta)."),
        ];
        for (var i = 0; i < Headers.Length; i++)
        {
            ws.Cell(1, i + 1).SetValue(L.T(Headers[i])).CreateComment().AddText(hints[i]);
            // Code, card and password are text, so Excel keeps their leading zeros.
            if (i is 0 or 2 or 3) ws.Column(i + 1).Style.NumberFormat.Format = "@";
        }
        ws.Row(1).Style.Font.Bold = true;
        var code = ws.Range(2, 1, 10000, 1).CreateDataValidation();
        code.TextLength.Between(1, 9);
        code.ErrorMessage = L.T("Solo dígitos, de 1 a 9.");
        ws.Cell(2, 1).SetValue("420");
        ws.Cell(2, 2).SetValue("Ana López");
        ws.Cell(2, 5).SetValue(PrivilegeName(UserPrivilege.User));
        wb.SaveAs(stream);
    }

    /// <summary>Nombre del privilegio como lo muestra la app.</summary>
    public static string PrivilegeName(UserPrivilege privilege) => L.T(privilege switch
    {
        UserPrivilege.Enroller => "Registrador",
        UserPrivilege.Manager => "Supervisor",
        UserPrivilege.Admin => "Administrador",
        _ => "Usuario",
    });
}
