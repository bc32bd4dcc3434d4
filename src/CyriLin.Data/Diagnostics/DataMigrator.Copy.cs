using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace CyriLin.Data.Diagnostics;

public static partial class DataMigrator
{
    /// <summary>
    /// Copia las filas de una tabla con sus claves, en lotes de <see cref="BatchSize"/> ordenados
    /// por la clave primaria, desde la fila <paramref name="startAt"/>. Devuelve las filas leídas.
    /// </summary>
    static async Task<int> CopyGeneric<T>(
        IDbContextFactory<CyriLinDbContext> source,
        IDbContextFactory<CyriLinDbContext> target,
        IEntityType et, CancellationToken ct, int startAt) where T : class
    {
        var key = et.FindPrimaryKey()!.Properties;
        // Shadow properties (foreign keys without a CLR member) live in the context, not in the
        // object, so they are carried over entry by entry.
        var shadow = et.GetProperties().Where(p => p.IsShadowProperty()).Select(p => p.Name).ToList();
        // SQL Server refuses explicit values in an identity column unless IDENTITY_INSERT is on.
        var identity = key.Any(p => p.ValueGenerated == ValueGenerated.OnAdd && p.ClrType != typeof(string));
        var copied = 0;
        for (var skip = startAt; ; skip += BatchSize)
        {
            ct.ThrowIfCancellationRequested();
            await using var s = await source.CreateDbContextAsync(ct);
            IOrderedQueryable<T> ordered = s.Set<T>().OrderBy(x => EF.Property<object>(x, key[0].Name));
            foreach (var p in key.Skip(1))
                ordered = ordered.ThenBy(x => EF.Property<object>(x, p.Name));
            var batch = await ordered.Skip(skip).Take(BatchSize).ToListAsync(ct);
            if (batch.Count == 0) break;

            await using var t = await target.CreateDbContextAsync(ct);
            foreach (var row in batch)
            {
                var entry = t.Entry(row);
                entry.State = EntityState.Added;
                foreach (var name in shadow)
                    entry.Property(name).CurrentValue = s.Entry(row).Property(name).CurrentValue;
            }
            if (identity && t.Database.IsSqlServer())
            {
                // The setting belongs to one connection, so the insert runs on it, in a transaction.
                // A table name cannot be a parameter; it comes from the model, quoted by the provider.
                var table = t.GetService<ISqlGenerationHelper>().DelimitIdentifier(et.GetTableName()!, et.GetSchema());
                string on = $"SET IDENTITY_INSERT {table} ON", off = $"SET IDENTITY_INSERT {table} OFF";
                await t.Database.OpenConnectionAsync(ct);
                try
                {
                    await using var tx = await t.Database.BeginTransactionAsync(ct);
                    await t.Database.ExecuteSqlRawAsync(on, ct);
                    await t.SaveChangesAsync(ct);
                    await t.Database.ExecuteSqlRawAsync(off, ct);
                    await tx.CommitAsync(ct);
                }
                finally { await t.Database.CloseConnectionAsync(); }
            }
            else
                await t.SaveChangesAsync(ct);
            copied += batch.Count;
            if (batch.Count < BatchSize) break;
        }
        return copied;
    }
}
