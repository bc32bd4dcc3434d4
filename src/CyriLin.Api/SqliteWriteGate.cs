using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CyriLin.Api;

/// <summary>Lectura de los errores de escritura de la base.</summary>
public static class SqliteWriteGate
{
    /// <summary>
    /// Whether the save failed on a constraint (a unique index): SQLite's SQLITE_CONSTRAINT, or SQL
    /// Server's duplicate key errors 2601 and 2627.
    /// </summary>
    public static bool IsConstraintViolation(DbUpdateException ex) => ex.InnerException switch
    {
        SqliteException s => s.SqliteErrorCode == 19,
        SqlException s => s.Number is 2601 or 2627,
        _ => false,
    };
}
