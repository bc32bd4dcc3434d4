using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace CyriLin.Data;

/// <summary>
/// Contexto para las herramientas de EF (dotnet-ef) con SQL Server: las migraciones de SQL
/// Server viven en este ensamblado, el del contexto. No se conecta a ningún servidor.
/// </summary>
public sealed class SqlServerDesignTimeFactory : IDesignTimeDbContextFactory<CyriLinDbContext>
{
    public CyriLinDbContext CreateDbContext(string[] args) => new(
        new DbContextOptionsBuilder<CyriLinDbContext>()
            .UseSqlServer("Server=.;Database=CyriLin;Trusted_Connection=True;TrustServerCertificate=True")
            .Options);
}
