// Stand-in for SqlSugarCore's ISugarQueryable: each call composes an EF Core query that runs as SQL
// on the server. Select<T>() maps columns by name, GroupBy with SqlFunc aggregates becomes an EF
// GroupBy, AS("view") reads a view, and InnerJoin/LeftJoin join a second table.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace SqlSugar;

public interface ISugarQueryable<T>
{
    ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);
    ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression);
    ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression);
    ISugarQueryable<T> OrderByPropertyName(string propertyName, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T> GroupBy(Expression<Func<T, object>> expression);
    ISugarQueryable<T> AS(string tableName);
    ISugarQueryable<T> IgnoreColumns(Expression<Func<T, object>> columns);
    ISugarQueryable<T> Skip(int count);
    ISugarQueryable<T> Take(int count);
    ISugarQueryable<TResult> Select<TResult>();
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression);
    ISugarQueryable<T, T2> InnerJoin<T2>(Expression<Func<T, T2, bool>> joinExpression) where T2 : class;
    ISugarQueryable<T, T2> LeftJoin<T2>(Expression<Func<T, T2, bool>> joinExpression) where T2 : class;
    Task<T> FirstAsync(CancellationToken cancellationToken = default);
    Task<T> FirstAsync(Expression<Func<T, bool>> expression, CancellationToken cancellationToken = default);
    Task<List<T>> ToListAsync(CancellationToken cancellationToken = default);
    Task<int> CountAsync(CancellationToken cancellationToken = default);
    Task<decimal> SumAsync(Expression<Func<T, decimal>> expression);
}

public interface ISugarQueryable<T, T2>
{
    ISugarQueryable<T, T2> Where(Expression<Func<T, bool>> expression);
    ISugarQueryable<T, T2> Where(Expression<Func<T, T2, bool>> expression);
    ISugarQueryable<T, T2> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T, T2> GroupBy(Expression<Func<T, T2, object>> expression);
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, TResult>> expression);
}

/// <summary>One row of a two-table join.</summary>
public sealed class JoinRow<T, T2>
{
    public T A { get; set; } = default!;
    public T2 B { get; set; } = default!;
}

internal sealed record SugarQueryable<T>(
    DbContext Db,
    IQueryable<T> Query,
    LambdaExpression? GroupKey = null,
    string? View = null,
    IReadOnlyList<Expression<Func<T, bool>>>? ViewFilters = null,
    Func<IReadOnlySet<string>, IQueryable<T>>? ByName = null,
    IReadOnlySet<string>? Ignored = null) : ISugarQueryable<T>
{
    public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression)
    {
        expression = SugarExpressions.Rewrite(expression);
        return this with { Query = Query.Where(expression), ViewFilters = View is null ? null : [.. ViewFilters ?? [], expression] };
    }

    public ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression) => isWhere ? Where(expression) : this;

    public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc) =>
        this with { Query = Sugar.Order(Query, expression, type == OrderByType.Desc) };

    public ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression) => OrderBy(expression, OrderByType.Desc);

    public ISugarQueryable<T> OrderByPropertyName(string propertyName, OrderByType type = OrderByType.Asc)
    {
        var row = Expression.Parameter(typeof(T), "row");
        return this with { Query = Sugar.Order(Query, Expression.Lambda(Expression.Property(row, propertyName), row), type == OrderByType.Desc) };
    }

    /// <summary>
    /// The key is only stored, and only Select(expression) uses it. ToListAsync, CountAsync,
    /// FirstAsync and Select&lt;TResult&gt;() run ungrouped here, while SqlSugar adds GROUP BY to
    /// whatever query follows.
    /// </summary>
    public ISugarQueryable<T> GroupBy(Expression<Func<T, object>> expression) => this with { GroupKey = expression };

    /// <summary>
    /// Replaces Query with a fresh read of the named view, which drops any Where, OrderBy, Skip or
    /// Take made before AS. SqlSugar only swaps the table name and keeps them.
    /// </summary>
    public ISugarQueryable<T> AS(string tableName) => this with
    {
        View = tableName,
        ViewFilters = [],
        Query = (IQueryable<T>)typeof(SugarQueryable<T>).GetMethod(nameof(FromView), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .MakeGenericMethod(typeof(T)).Invoke(null, [Db, tableName])!,
    };

    private static IQueryable<TEntity> FromView<TEntity>(DbContext db, string view) where TEntity : class =>
        db.Set<TEntity>().FromSqlRaw($"SELECT * FROM \"{view}\"").AsNoTracking();

    public ISugarQueryable<T> IgnoreColumns(Expression<Func<T, object>> columns)
    {
        var ignored = new HashSet<string>(Ignored ?? new HashSet<string>());
        ignored.UnionWith(SugarExpressions.Members(columns.Body).Select(m => m.Member.Name));
        // Rebuilds the query from the mapping kept by Select<TResult>(), so that call must come
        // first, and any Where, OrderBy, Skip or Take added since is dropped. SqlSugar just leaves
        // the columns out of the SELECT.
        return this with { Query = ByName!(ignored), Ignored = ignored };
    }

    public ISugarQueryable<T> Skip(int count) => this with { Query = Query.Skip(count) };

    public ISugarQueryable<T> Take(int count) => this with { Query = Query.Take(count) };

    public ISugarQueryable<TResult> Select<TResult>()
    {
        if (View is not null)
        {
            // A view read into the selected type: its columns by name, the filters moved onto that type.
            var rows = Db.Database.SqlQueryRaw<TResult>($"SELECT * FROM \"{View}\"");
            // Only the Where filters reach the view read, so an OrderBy, Skip or Take made after
            // AS is lost here. SqlSugar keeps them in the one statement.
            rows = ViewFilters!.Aggregate(rows, (q, f) => q.Where(Sugar.ByName<T, TResult, bool>(f)));
            return new SugarQueryable<TResult>(Db, rows);
        }
        IQueryable<TResult> Build(IReadOnlySet<string> ignored) => Query.Select(Sugar.MapByName<T, TResult>(ignored));
        return new SugarQueryable<TResult>(Db, Build(new HashSet<string>()), ByName: Build);
    }

    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression)
    {
        expression = SugarExpressions.Rewrite(expression);
        return new SugarQueryable<TResult>(Db, GroupKey is null ? Query.Select(expression) : Sugar.GroupSelect(Query, GroupKey, expression));
    }

    public ISugarQueryable<T, T2> InnerJoin<T2>(Expression<Func<T, T2, bool>> joinExpression) where T2 : class => Join(joinExpression, false);

    public ISugarQueryable<T, T2> LeftJoin<T2>(Expression<Func<T, T2, bool>> joinExpression) where T2 : class => Join(joinExpression, true);

    private SugarQueryable<T, T2> Join<T2>(Expression<Func<T, T2, bool>> on, bool left) where T2 : class
    {
        // rows.SelectMany(a => set2.Where(b => on(a, b)) [.DefaultIfEmpty()], (a, b) => new JoinRow { A = a, B = b })
        on = SugarExpressions.Rewrite(on);
        Expression inner = Expression.Call(typeof(Queryable), nameof(Queryable.Where), [typeof(T2)],
            Db.Set<T2>().AsNoTracking().Expression, Expression.Quote(Expression.Lambda<Func<T2, bool>>(on.Body, on.Parameters[1])));
        if (left) inner = Expression.Call(typeof(Queryable), nameof(Queryable.DefaultIfEmpty), [typeof(T2)], inner);
        var collection = Expression.Lambda<Func<T, IEnumerable<T2>>>(inner, on.Parameters[0]);
        Expression<Func<T, T2, JoinRow<T, T2>>> result = (a, b) => new JoinRow<T, T2> { A = a, B = b };
        return new SugarQueryable<T, T2>(Db, Query.SelectMany(collection, result));
    }

    public async Task<T> FirstAsync(CancellationToken cancellationToken = default) => (await Query.FirstOrDefaultAsync(cancellationToken))!;

    public Task<T> FirstAsync(Expression<Func<T, bool>> expression, CancellationToken cancellationToken = default) =>
        Where(expression).FirstAsync(cancellationToken);

    public Task<List<T>> ToListAsync(CancellationToken cancellationToken = default) => Query.ToListAsync(cancellationToken);

    public Task<int> CountAsync(CancellationToken cancellationToken = default) => Query.CountAsync(cancellationToken);

    public Task<decimal> SumAsync(Expression<Func<T, decimal>> expression) => Query.SumAsync(SugarExpressions.Rewrite(expression));
}

internal sealed record SugarQueryable<T, T2>(DbContext Db, IQueryable<JoinRow<T, T2>> Query, LambdaExpression? GroupKey = null) : ISugarQueryable<T, T2>
{
    public ISugarQueryable<T, T2> Where(Expression<Func<T, bool>> expression) => this with { Query = Query.Where(Sugar.OnRow<T, T2, bool>(expression)) };

    public ISugarQueryable<T, T2> Where(Expression<Func<T, T2, bool>> expression) => this with { Query = Query.Where(Sugar.OnRow<T, T2, bool>(expression)) };

    public ISugarQueryable<T, T2> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc) =>
        this with { Query = Sugar.Order(Query, Sugar.OnRow<T, T2, object>(expression), type == OrderByType.Desc) };

    public ISugarQueryable<T, T2> GroupBy(Expression<Func<T, T2, object>> expression) => this with { GroupKey = Sugar.OnRow<T, T2, object>(expression) };

    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, TResult>> expression)
    {
        var selector = Sugar.OnRow<T, T2, TResult>(expression);
        return new SugarQueryable<TResult>(Db, GroupKey is null ? Query.Select(selector) : Sugar.GroupSelect(Query, GroupKey, selector));
    }
}
