using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using CyriLin.Core.Localization;
using CyriLin.Data;

namespace CyriLin.Data.Diagnostics;

/// <summary>
/// Traslado de datos entre dos bases (SQLite⇄SQL Server) recorriendo el
/// modelo de EF en orden de dependencias, leyendo y escribiendo en lotes.
/// Las tablas se enumeran del propio modelo, así que cualquier tabla nueva
/// se traslada sin tocar esto. No copia archivos, borra nada ni modifica
/// la base de origen.
/// </summary>
public static partial class DataMigrator
{
    public const int BatchSize = 500;

    /// <summary>
    /// Tablas que las migraciones siembran con filas propias. Son el único
    /// lugar del modelo donde un destino recién creado no está vacío.
    /// </summary>
    public static readonly IReadOnlySet<string> SeededByMigrations =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Holidays", "AuthorizationReasons" };

    /// <summary>
    /// A type without a table name maps to "", which is never in the seeded set.
    /// </summary>
    static bool IsSeeded(IEntityType et) =>
        SeededByMigrations.Contains(et.GetTableName() ?? "");

    /// <summary>
    /// <paramref name="resume"/> continúa un traslado que se cayó por la
    /// mitad: si el destino ya tiene datos, las tablas completas se saltan y
    /// la que se partió continúa por la fila que sigue a la que ya está en
    /// destino. Sin él, un destino con datos se rechaza.
    /// </summary>
    public static async Task<IReadOnlyList<TableCopy>> MigrateAsync(
        IDbContextFactory<CyriLinDbContext> source,
        IDbContextFactory<CyriLinDbContext> target,
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        bool resume = false, IProgress<double>? fraction = null)
    {
        // The schema goes on first because the emptiness check below counts rows in every table,
        // and those tables must already exist in the target.
        await ApplySchemaAsync(target, progress, ct);

        IReadOnlyList<IEntityType> types;
        await using (var db = await source.CreateDbContextAsync(ct))
            types = OrderByDependencies(db.Model);

        var targetEmpty = true;
        await using (var t = await target.CreateDbContextAsync(ct))
            foreach (var et in types)
                if (!IsSeeded(et) && await CountAsync(t, et, ct) > 0)
                {
                    if (!resume)
                        throw new InvalidOperationException(L.F("El destino ya tiene datos en {0}: no se copia nada para no mezclar.", et.GetTableName()!));
                    targetEmpty = false;
                    break;
                }

        // A resume request against an empty target takes the full-copy path below.
        if (resume && !targetEmpty)
            return await ResumeAsync(source, target, types, progress, ct, fraction);

        var result = new List<TableCopy>();
        foreach (var et in types)
        {
            ct.ThrowIfCancellationRequested();
            var table = et.GetTableName() ?? et.ClrType.Name;
            progress?.Report(L.F("Copiando {0}…", table));
            // Seeded rows are removed first so that the seeded table ends up holding exactly the
            // source's rows. Because parents come first, no child rows reference them yet.
            if (IsSeeded(et))
                await ClearAsync(target, et, ct);
            var copied = await CopyTableAsync(source, target, et, ct);
            // A fresh context counts what the copy actually left in the target.
            await using var t = await target.CreateDbContextAsync(ct);
            var count = await CountAsync(t, et, ct);
            result.Add(new TableCopy(table, copied, count));
            progress?.Report(L.F("{0}: {1:N0} de {2:N0}.", table, count, copied));
            fraction?.Report((double)result.Count / types.Count);
        }
        return result;
    }

    /// <summary>
    /// Crea o actualiza el esquema del destino: aplica las migraciones si el
    /// contexto las trae; si no, lo crea a partir del modelo de EF.
    /// </summary>
    public static async Task ApplySchemaAsync(
        IDbContextFactory<CyriLinDbContext> target,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        await using var t = await target.CreateDbContextAsync(ct);
        progress?.Report(L.T("Aplicando migraciones en el destino…"));
        // GetMigrations is only available on relational providers. EnsureCreatedAsync does nothing
        // if the database already exists.
        if (t.Database.IsRelational() && t.Database.GetMigrations().Any())
            await t.Database.MigrateAsync(ct);
        else
            await t.Database.EnsureCreatedAsync(ct);
    }

    /// <summary>
    /// Continúa un traslado partido comparando el conteo de cada tabla en
    /// origen y destino: una ya completa se salta, una con más filas en el
    /// destino no se toca, y la que quedó a medias sigue desde la fila que
    /// ya tiene el destino. Es seguro reintentarlo, porque el punto de
    /// partida sale del conteo del propio destino.
    /// </summary>
    static async Task<IReadOnlyList<TableCopy>> ResumeAsync(
        IDbContextFactory<CyriLinDbContext> source,
        IDbContextFactory<CyriLinDbContext> target,
        IReadOnlyList<IEntityType> types,
        IProgress<string>? progress,
        CancellationToken ct,
        IProgress<double>? fraction)
    {
        var result = new List<TableCopy>();
        foreach (var et in types)
        {
            ct.ThrowIfCancellationRequested();
            // Reported before each table, so the value reflects the tables already finished.
            fraction?.Report((double)result.Count / types.Count);
            var table = et.GetTableName() ?? et.ClrType.Name;

            await using var s = await source.CreateDbContextAsync(ct);
            var src = await CountAsync(s, et, ct);
            await using var t = await target.CreateDbContextAsync(ct);
            var tgt = await CountAsync(t, et, ct);

            // Completeness is judged by row count alone, not by comparing contents.
            if (tgt == src && !IsSeeded(et))
            {
                progress?.Report(L.F("{0}: ya copiada ({1:N0}).", table, tgt));
                result.Add(new TableCopy(table, src, tgt));
                continue;
            }
            if (tgt > src && !IsSeeded(et))
            {
                progress?.Report(L.F("{0}: el destino tiene más filas ({1:N0} de {2:N0}); no se toca.", table, tgt, src));
                result.Add(new TableCopy(table, src, tgt));
                continue;
            }
            // Una tabla sembrada por las migraciones se vacía y se copia
            // entera, salvo que otras tablas del destino ya apunten a ella.
            if (IsSeeded(et) && tgt > 0)
            {
                // If rows in other tables already reference the seeded rows, clearing them would
                // break those references. The table is left as it is, and its current count is
                // recorded.
                if (await HasDependentRowsAsync(target, et, ct))
                {
                    result.Add(new TableCopy(table, src, tgt));
                    continue;
                }
                await ClearAsync(target, et, ct);
                tgt = 0;
            }
            progress?.Report(tgt == 0 ? L.F("Copiando {0}…", table) : L.F("Continuando {0} desde la fila {1:N0}…", table, tgt + 1));

            // The number of rows already in the target is the starting point. For example, with
            // 1,200 rows in the source and 500 in the target, the report says the copy continues
            // from row 501.
            await CopyTableAsync(source, target, et, ct, startAt: tgt);
            await using var t2 = await target.CreateDbContextAsync(ct);
            tgt = await CountAsync(t2, et, ct);
            result.Add(new TableCopy(table, src, tgt));
            progress?.Report(L.F("{0}: {1:N0} de {2:N0}.", table, tgt, src));
        }
        return result;
    }

    /// <summary>
    /// ¿Hay en el destino filas de otras tablas que apuntan a <paramref name="principal"/>?
    /// </summary>
    static async Task<bool> HasDependentRowsAsync(
        IDbContextFactory<CyriLinDbContext> target, IEntityType principal, CancellationToken ct)
    {
        await using var t = await target.CreateDbContextAsync(ct);
        foreach (var e in t.Model.GetEntityTypes())
            if (e.GetForeignKeys().Any(fk => fk.PrincipalEntityType.ClrType == principal.ClrType)
                && e.ClrType != principal.ClrType
                && await CountAsync(t, e, ct) > 0)
                return true;
        return false;
    }

    /// <summary>
    /// Orden topológico: cada tabla después de las que referencia por FK.
    /// Estable en empates, así que sobre un modelo que no cambia el orden
    /// no se mueve entre corridas.
    /// </summary>
    public static IReadOnlyList<IEntityType> OrderByDependencies(IModel model)
    {
        // Owned types are excluded because they live in their owner's table. Types without a table
        // or without a key are also excluded.
        var all = model.GetEntityTypes()
            .Where(e => !e.IsOwned() && e.GetTableName() != null && e.FindPrimaryKey() != null)
            .ToList();
        var ordered = new List<IEntityType>();
        var visiting = new HashSet<IEntityType>();
        void Visit(IEntityType e)
        {
            // The visiting set breaks FK cycles. A type reached again along its own path returns
            // without being added, so inside a cycle a dependent can come before its principal.
            if (ordered.Contains(e) || !visiting.Add(e)) return;
            foreach (var fk in e.GetForeignKeys())
                if (!ReferenceEquals(fk.PrincipalEntityType, e) && all.Contains(fk.PrincipalEntityType))
                    Visit(fk.PrincipalEntityType);
            ordered.Add(e);
        }
        // Roots are visited in table-name order, which keeps ties stable between runs.
        foreach (var e in all.OrderBy(e => e.GetTableName()))
            Visit(e);
        return ordered;
    }

    /// <summary>
    /// Set&lt;T&gt; needs a compile-time type, so the generic helper is closed over the entity's
    /// CLR type at run time.
    /// </summary>
    static Task<int> CountAsync(CyriLinDbContext db, IEntityType et, CancellationToken ct) =>
        (Task<int>)typeof(DataMigrator)
            .GetMethod(nameof(CountGeneric), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .MakeGenericMethod(et.ClrType)
            .Invoke(null, new object[] { db, ct })!;

    static Task<int> CountGeneric<T>(CyriLinDbContext db, CancellationToken ct) where T : class =>
        db.Set<T>().CountAsync(ct);

    /// <summary>
    /// Vacía la tabla en el destino, para que lo sembrado por las migraciones
    /// quede igual que en el origen.
    /// </summary>
    static async Task ClearAsync(IDbContextFactory<CyriLinDbContext> target, IEntityType et, CancellationToken ct)
    {
        await using var t = await target.CreateDbContextAsync(ct);
        await (Task<int>)typeof(DataMigrator)
            .GetMethod(nameof(ClearGeneric), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .MakeGenericMethod(et.ClrType)
            .Invoke(null, new object[] { t, ct })!;
    }

    /// <summary>
    /// Issues one DELETE statement without loading or tracking any entities.
    /// </summary>
    static Task<int> ClearGeneric<T>(CyriLinDbContext db, CancellationToken ct) where T : class =>
        db.Set<T>().ExecuteDeleteAsync(ct);

    static Task<int> CopyTableAsync(
        IDbContextFactory<CyriLinDbContext> source,
        IDbContextFactory<CyriLinDbContext> target,
        IEntityType et,
        CancellationToken ct, int startAt = 0) =>
        (Task<int>)typeof(DataMigrator)
            .GetMethod(nameof(CopyGeneric), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .MakeGenericMethod(et.ClrType)
            .Invoke(null, new object[] { source, target, et, ct, startAt })!;
}
