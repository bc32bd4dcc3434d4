/*
 * Reads a semicolon-separated CSV through EmployeeImport and validates it with nothing known
 * beforehand. It then checks that one bad row blocks the whole batch and that the batch saves once
 * that row is left out.
 */
using System.Text;
using CyriLin.Enrollment.Import;
using CyriLin.Tests.Data;

namespace CyriLin.Tests.Enrollment;

public class EmployeeImportTests
{
    [Fact]
    public async Task A_csv_row_with_an_error_is_reported_and_blocks_the_batch_until_it_is_left_out()
    {
        const string csv = "Código;Nombre;Tarjeta;Contraseña;Privilegio;Departamento;Cargo;Relojes;Grupos\n"
            + "1001;Ana Peña;4455;1234;Supervisor;Ventas;;;\n"
            + "10x2;Luis;;;;;;;\n";
        await using var db = TestDb.NewInMemory();

        var raw = EmployeeImport.Read(new MemoryStream(Encoding.UTF8.GetBytes(csv)), "empleados.csv");
        var rows = EmployeeImport.Validate(raw, new HashSet<string>(), [], [], new Dictionary<string, string>());

        Assert.Equal((2, ImportAction.New, null), (rows[0].Line, rows[0].Action, rows[0].Error));
        Assert.Equal((3, ImportAction.Error, "El código debe tener solo dígitos."), (rows[1].Line, rows[1].Action, rows[1].Error));
        // ApplyAsync refuses the list while any row is in error and stores nothing. With the error
        // row filtered out, it returns (1, 0) for the single new employee.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => EmployeeImport.ApplyAsync(db, rows));
        Assert.Equal("El archivo tiene 1 fila(s) con error; no se guardó nada.", refused.Message);
        Assert.Empty(db.Employees);

        Assert.Equal((1, 0), await EmployeeImport.ApplyAsync(db, rows.Where(r => !r.IsError).ToList()));
    }
}
