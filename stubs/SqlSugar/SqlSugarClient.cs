// Stand-in for SqlSugarCore: the client, its transaction and write operations, handed on to EF Core.
// Nothing stays tracked: reads are untracked, inserts are saved at once, updates and deletes run as
// single UPDATE and DELETE statements.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace SqlSugar;

public sealed class SqlSugarClient(SugarDbContext db)
{
    public AdoProvider Ado { get; } = new(db);

    public ISugarQueryable<T> Queryable<T>() where T : class => new SugarQueryable<T>(db, db.Set<T>().AsNoTracking());

    public IUpdateable<T> Updateable<T>(List<T> entities) where T : class => new Updateable<T>(db, entities);

    public IUpdateable<T> Updateable<T>(T entity) where T : class => new Updateable<T>(db, [entity]);

    public IUpdateable<T> Updateable<T>() where T : class => new Updateable<T>(db, []);

    public InsertableProvider<T> Insertable<T>(List<T> entities) where T : class => new(db, entities);

    public DeleteableProvider<T> Deleteable<T>() where T : class => new(db, db.Set<T>());

    /// <summary>Creates the tables and indexes of the entity types when the database has none.</summary>
    public void InitTables() => db.Database.EnsureCreated();
}

public sealed class AdoProvider(DbContext db)
{
    public Task BeginTranAsync() => db.Database.BeginTransactionAsync();
    public Task CommitTranAsync() => db.Database.CommitTransactionAsync();
    public Task RollbackTranAsync() => db.Database.RollbackTransactionAsync();
    public int ExecuteCommand(string sql) => db.Database.ExecuteSqlRaw(sql);
}

public sealed class InsertableProvider<T>(DbContext db, List<T> entities) where T : class
{
    public async Task<int> ExecuteCommandAsync(CancellationToken cancellationToken = default)
    {
        db.AddRange(entities);
        try { return await db.SaveChangesAsync(cancellationToken); }
        finally { db.ChangeTracker.Clear(); }
    }
}

public sealed class DeleteableProvider<T>(DbContext db, IQueryable<T> query) where T : class
{
    public DeleteableProvider<T> Where(Expression<Func<T, bool>> expression) => new(db, query.Where(SugarExpressions.Rewrite(expression)));

    public Task<int> ExecuteCommandAsync(CancellationToken cancellationToken = default) => query.ExecuteDeleteAsync(cancellationToken);
}
