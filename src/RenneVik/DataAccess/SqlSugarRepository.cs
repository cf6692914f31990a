/*
 * Wraps the SqlSugar client for one entity type and adds shared query and paging helpers. Reads go
 * through AsQueryable, which stacks the soft-delete and project filters, so IsAnyAsync,
 * CountAsync, GetByIdAsync and the update-or-insert check see only visible rows. Writes pass each
 * entity through Fill, which changes it in place. UnitOfWorkAttribute wraps an action in a
 * transaction on the request's SqlSugarClient, and the queryable extensions order, page and walk
 * parent chains.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace RenneVik.DataAccess.SqlSugar;

public interface ISqlSugarRepository<T> where T : class, new()
{
    ISugarQueryable<T> AsQueryable();
    IUpdateable<T> AsUpdateable(T entity);
    IUpdateable<T> AsUpdateable(List<T> entities);
    IUpdateable<T> AsUpdateable();
    Task<bool> IsAnyAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default);
    Task<int> CountAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default);
    Task<T?> GetByIdAsync(long id, CancellationToken cancellationToken = default);
    Task<bool> InsertAsync(T entity, CancellationToken cancellationToken = default);
    Task<bool> InsertNowAsync(T entity, CancellationToken cancellationToken = default);
    Task<bool> InsertRangeAsync(List<T> entities, CancellationToken cancellationToken = default);
    Task<long> InsertReturnSnowflakeIdAsync(T entity, CancellationToken cancellationToken = default);
    Task<bool> InsertOrUpdateAsync(T entity, CancellationToken cancellationToken = default);
    Task<bool> UpdateAsync(T entity, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default);
    Task<int> FakeDeleteAsync(T entity, CancellationToken cancellationToken = default);
    Task<bool> SaveChangesAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The repository of an entity: gives a new row with Id 0 a snowflake id, fills the audit
/// interfaces from the signed-in user (where unset, and ModifyBy/ModifyTime on update),
/// hides soft-deleted rows and, within an HTTP request, rows of other projects than the user's.
/// </summary>
public class SqlSugarRepository<T>(SqlSugarClient context, IUserManager userManager, IHttpContextAccessor httpContextAccessor)
    : ISqlSugarRepository<T> where T : class, new()
{
    public ISugarQueryable<T> AsQueryable()
    {
        var query = context.Queryable<T>();
        // The filters are built as expression trees because T is only known at run time. IsDeleted
        // is read by name, so any EntityBaseDeleted row with IsDeleted true is left out.
        var row = Expression.Parameter(typeof(T), "row");
        if (typeof(EntityBaseDeleted).IsAssignableFrom(typeof(T)))
            query = query.Where(Expression.Lambda<Func<T, bool>>(Expression.Not(Expression.Property(row, nameof(EntityBaseDeleted.IsDeleted))), row));
        // Outside an HTTP request, such as at startup, the project filter is skipped and rows of
        // every project are visible.
        if (!typeof(IProjectId).IsAssignableFrom(typeof(T)) || httpContextAccessor.HttpContext is null) return query;
        var projectId = userManager.ProjectId;
        Expression<Func<long>> value = () => projectId;
        return query.Where(Expression.Lambda<Func<T, bool>>(Expression.Equal(Expression.Property(row, nameof(IProjectId.ProjectId)), value.Body), row));
    }

    public IUpdateable<T> AsUpdateable(T entity) => context.Updateable(Fill(entity, false));

    public IUpdateable<T> AsUpdateable(List<T> entities) => context.Updateable(entities.ConvertAll(e => Fill(e, false)));

    public IUpdateable<T> AsUpdateable() => context.Updateable<T>();

    public async Task<bool> IsAnyAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default) =>
        await CountAsync(whereExpression, cancellationToken) > 0;

    public Task<int> CountAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default) =>
        AsQueryable().Where(whereExpression).CountAsync(cancellationToken);

    public async Task<T?> GetByIdAsync(long id, CancellationToken cancellationToken = default) =>
        await AsQueryable().Where(IdEquals(id)).FirstAsync(cancellationToken);

    public Task<bool> InsertAsync(T entity, CancellationToken cancellationToken = default) => InsertRangeAsync([entity], cancellationToken);

    public Task<bool> InsertNowAsync(T entity, CancellationToken cancellationToken = default) => InsertAsync(entity, cancellationToken);

    /// <summary>
    /// An empty list gives false without a database call. Otherwise the result is true only when
    /// the affected row count equals the list size, for example three entities and three rows
    /// inserted.
    /// </summary>
    public async Task<bool> InsertRangeAsync(List<T> entities, CancellationToken cancellationToken = default) =>
        entities.Count > 0 && await context.Insertable(entities.ConvertAll(e => Fill(e, true))).ExecuteCommandAsync(cancellationToken) == entities.Count;

    /// <summary>
    /// Fill sets the snowflake id on the very object passed in, so IdOf reads the new id after the
    /// insert. A result of 0 means InsertAsync returned false.
    /// </summary>
    public async Task<long> InsertReturnSnowflakeIdAsync(T entity, CancellationToken cancellationToken = default) =>
        await InsertAsync(entity, cancellationToken) ? IdOf(entity) : 0;

    /// <summary>
    /// The existence check uses the filtered query. An Id belonging to a soft-deleted row or to
    /// another project's row therefore counts as missing, and an insert with that same Id is
    /// attempted. Id 0 always inserts.
    /// </summary>
    public async Task<bool> InsertOrUpdateAsync(T entity, CancellationToken cancellationToken = default) =>
        IdOf(entity) > 0 && await IsAnyAsync(IdEquals(IdOf(entity)), cancellationToken)
            ? await UpdateAsync(entity, cancellationToken)
            : await InsertAsync(entity, cancellationToken);

    public async Task<bool> UpdateAsync(T entity, CancellationToken cancellationToken = default) =>
        await AsUpdateable(entity).ExecuteCommandAsync(cancellationToken) > 0;

    /// <summary>
    /// Deletes physically through the client, not through AsQueryable, so neither the soft-delete
    /// filter nor the project filter narrows what the expression matches.
    /// </summary>
    public async Task<bool> DeleteAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default) =>
        await context.Deleteable<T>().Where(whereExpression).ExecuteCommandAsync(cancellationToken) > 0;

    /// <summary>
    /// T must derive from EntityBaseDeleted, or the cast throws InvalidCastException. Only
    /// IsDeleted, ModifyBy and ModifyTime are written, after Fill has set the two audit columns to
    /// the current user and time. The result is the affected row count.
    /// </summary>
    public Task<int> FakeDeleteAsync(T entity, CancellationToken cancellationToken = default)
    {
        ((EntityBaseDeleted)(object)entity).IsDeleted = true;
        return AsUpdateable(entity).UpdateColumns(nameof(EntityBaseDeleted.IsDeleted), nameof(EntityBaseDeleted.ModifyBy), nameof(EntityBaseDeleted.ModifyTime))
            .ExecuteCommandAsync(cancellationToken);
    }

    /// <summary>Every write is saved when it runs, so there is nothing left to save.</summary>
    public Task<bool> SaveChangesAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    /// <summary>
    /// Builds row =&gt; row.Id == id for any T that has a property named Id. It is internal so that
    /// ToParentListAsync can reuse it.
    /// </summary>
    internal static Expression<Func<T, bool>> IdEquals(long id)
    {
        var row = Expression.Parameter(typeof(T), "row");
        Expression<Func<long>> value = () => id;
        return Expression.Lambda<Func<T, bool>>(Expression.Equal(Expression.Property(row, nameof(IBaseId.Id)), value.Body), row);
    }

    /// <summary>
    /// Reads Id by reflection, so T needs a long Id property even when it does not implement
    /// IBaseId, as EntityBaseDeleted does not.
    /// </summary>
    private static long IdOf(T entity) => (long)typeof(T).GetProperty(nameof(IBaseId.Id))!.GetValue(entity)!;

    private T Fill(T entity, bool insert)
    {
        var now = DateTime.Now;
        if (insert && IdOf(entity) == 0) typeof(T).GetProperty(nameof(IBaseId.Id))!.SetValue(entity, YitIdHelper.NextId());
        if (insert && entity is ICreateBy createBy && createBy.CreateBy == 0) createBy.CreateBy = userManager.UserId;
        if (insert && entity is ICreateTime createTime && createTime.CreateTime == default) createTime.CreateTime = now;
        // ProjectId and OwnerId are filled whenever they are 0, on update as well as on insert,
        // but a set value is never overwritten.
        if (entity is IProjectId projectId && projectId.ProjectId == 0) projectId.ProjectId = userManager.ProjectId;
        if (entity is IOwnerId ownerId && ownerId.OwnerId == 0) ownerId.OwnerId = userManager.OwnerId;
        // On insert a preset ModifyBy is kept; on update it is always replaced. For example, an
        // entity with ModifyBy 7 inserts as 7 but updates as the current UserId.
        if (entity is IModifyBy modifyBy && (!insert || modifyBy.ModifyBy == 0)) modifyBy.ModifyBy = userManager.UserId;
        if (entity is IModifyTime modifyTime && (!insert || modifyTime.ModifyTime == default)) modifyTime.ModifyTime = now;
        return entity;
    }
}

/// <summary>An entity that is deleted by marking it IsDeleted; the repository hides such rows.</summary>
public abstract class EntityBaseDeleted : IDataEntity, ICreateBy, ICreateTime, IModifyBy, IModifyTime
{
    public virtual long Id { get; set; }
    public virtual long CreateBy { get; set; }
    public virtual DateTime CreateTime { get; set; }
    public virtual bool IsDeleted { get; set; }
    public virtual long ModifyBy { get; set; }
    public virtual DateTime ModifyTime { get; set; }
}

/// <summary>Runs the action in one transaction: committed when it ends, rolled back when it throws.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class UnitOfWorkAttribute : Attribute, IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var ado = context.HttpContext.RequestServices.GetRequiredService<SqlSugarClient>().Ado;
        await ado.BeginTranAsync();
        var executed = await next();
        // next returns the executed context. The transaction also commits when a later filter has
        // marked the exception as handled.
        if (executed.Exception is null || executed.ExceptionHandled) await ado.CommitTranAsync();
        else await ado.RollbackTranAsync();
    }
}

public static class SugarQueryableExtensions
{
    /// <summary>Orders by the request's OrderBy when it names a property of T, else by the default field.</summary>
    public static ISugarQueryable<T> OrderBuilder<T>(this ISugarQueryable<T> query, BasePageRequest request, string prefix = "",
        string defaultField = nameof(IBaseId.Id), bool isDesc = true)
    {
        var field = string.IsNullOrWhiteSpace(request.OrderBy) ? defaultField : request.OrderBy;
        // The name is matched case-insensitively among public instance properties, so OrderBy
        // "name" sorts by Name. A name that matches nothing leaves the query unordered rather than
        // falling back to the default field.
        var property = typeof(T).GetProperty(field, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        // The request's IsDesc wins when it is set. Because ?? binds tighter than ?:, the caller's
        // isDesc, which is descending by default, applies only when IsDesc is null.
        return property is null ? query : query.OrderByPropertyName(property.Name, request.IsDesc ?? isDesc ? OrderByType.Desc : OrderByType.Asc);
    }

    public static async Task<IPagedList<TResult>> ToPagedListAsync<T, TResult>(this ISugarQueryable<T> query, BasePageRequest request,
        CancellationToken cancellationToken = default)
    {
        // Page is raised to at least 1, and a size of 0 or less becomes 20. For Page 3 and Size
        // 10, the query skips 20 rows and takes 10.
        var page = Math.Max(request.Page, 1);
        var size = request.Size > 0 ? request.Size : 20;
        return new PagedList<TResult>
        {
            Total = await query.CountAsync(cancellationToken),
            Items = await query.Skip((page - 1) * size).Take(size).Select<TResult>().ToListAsync(cancellationToken),
            Page = page,
            PageSize = size,
        };
    }

    /// <summary>The row with the given id and each of its ancestors, found by following the parent id.</summary>
    public static async Task<List<T>> ToParentListAsync<T>(this ISugarQueryable<T> query, Expression<Func<T, long>> parentId, long primaryKeyValue)
        where T : class, new()
    {
        var parentOf = parentId.Compile();
        var list = new List<T>();
        // The walk stops at a parent id of 0 or below, at a missing row, or after 1000 rows, which
        // bounds a chain that loops. Row 5 with parent 3, whose parent is 0, gives [row 5, row 3].
        for (var id = primaryKeyValue; id > 0 && list.Count < 1000;)
        {
            var row = await query.Where(SqlSugarRepository<T>.IdEquals(id)).FirstAsync();
            if (row is null) break;
            list.Add(row);
            id = parentOf(row);
        }
        return list;
    }
}
