// Stand-in for SqlSugarCore's IUpdateable: an update by key of whole entities (all columns, the
// chosen ones, or the non-null ones), or SetColumns with a Where, each run as UPDATE statements.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace SqlSugar;

public interface IUpdateable<T> where T : class
{
    IUpdateable<T> UpdateColumns(Expression<Func<T, object>> columns);
    IUpdateable<T> UpdateColumns(params string[] columns);
    IUpdateable<T> IgnoreColumns(bool ignoreAllNullColumns, bool ignoreAllDefaultValue = false, bool ignoreAllTimeColumns = false);
    IUpdateable<T> SetColumns(Expression<Func<T, T>> columns);
    IUpdateable<T> SetColumns(Expression<Func<T, bool>> column);
    IUpdateable<T> Where(Expression<Func<T, bool>> expression);
    Task<int> ExecuteCommandAsync(CancellationToken cancellationToken = default);
}

internal sealed class Updateable<T>(DbContext db, List<T> entities) : IUpdateable<T> where T : class
{
    private readonly List<(LambdaExpression Column, LambdaExpression Value)> _setters = [];
    private readonly List<Expression<Func<T, bool>>> _where = [];
    private HashSet<string>? _columns;
    private bool _ignoreNull, _ignoreDefault, _ignoreTime;

    public IUpdateable<T> UpdateColumns(Expression<Func<T, object>> columns) =>
        UpdateColumns([.. SugarExpressions.Members(columns.Body).Select(m => m.Member.Name)]);

    public IUpdateable<T> UpdateColumns(params string[] columns)
    {
        _columns = [.. columns];
        return this;
    }

    public IUpdateable<T> IgnoreColumns(bool ignoreAllNullColumns, bool ignoreAllDefaultValue = false, bool ignoreAllTimeColumns = false)
    {
        (_ignoreNull, _ignoreDefault, _ignoreTime) = (ignoreAllNullColumns, ignoreAllDefaultValue, ignoreAllTimeColumns);
        return this;
    }

    public IUpdateable<T> SetColumns(Expression<Func<T, T>> columns)
    {
        var row = columns.Parameters[0];
        foreach (var binding in ((MemberInitExpression)columns.Body).Bindings.Cast<MemberAssignment>())
            _setters.Add((Expression.Lambda(Expression.MakeMemberAccess(row, binding.Member), row), Expression.Lambda(binding.Expression, row)));
        return this;
    }

    public IUpdateable<T> SetColumns(Expression<Func<T, bool>> column)
    {
        var assignment = (BinaryExpression)column.Body;
        _setters.Add((Expression.Lambda(assignment.Left, column.Parameters), Expression.Lambda(assignment.Right, column.Parameters)));
        return this;
    }

    public IUpdateable<T> Where(Expression<Func<T, bool>> expression)
    {
        _where.Add(SugarExpressions.Rewrite(expression));
        return this;
    }

    public async Task<int> ExecuteCommandAsync(CancellationToken cancellationToken = default)
    {
        if (_setters.Count > 0)
            return await _where.Aggregate(db.Set<T>().AsQueryable(), (q, w) => q.Where(w))
                .ExecuteUpdateAsync(b => _setters.ForEach(s => Set(b, s.Column, s.Value)), cancellationToken);

        var entityType = db.Model.FindEntityType(typeof(T))!;
        // Only the first primary key property forms the WHERE, unlike SqlSugar, which matches an
        // entity on every IsPrimaryKey column.
        var key = entityType.FindPrimaryKey()!.Properties[0].PropertyInfo!;
        var columns = entityType.GetProperties().Select(p => p.PropertyInfo!)
            .Where(p => p != key && (_columns?.Contains(p.Name) ?? p.GetCustomAttribute<SugarColumn>()?.IsOnlyIgnoreUpdate != true))
            .ToList();
        var affected = 0;
        foreach (var entity in entities)
        {
            var row = Expression.Parameter(typeof(T), "row");
            var setters = columns.Select(p => (Property: p, Value: p.GetValue(entity)))
                .Where(c => !(_ignoreNull && c.Value is null)
                            && !(_ignoreDefault && Equals(c.Value, c.Property.PropertyType.IsValueType ? Activator.CreateInstance(c.Property.PropertyType) : null))
                            && !(_ignoreTime && c.Value is DateTime))
                .Select(c => (Column: Expression.Lambda(Expression.Property(row, c.Property), row),
                              Value: Expression.Lambda(SugarExpressions.Parameter(c.Value, c.Property.PropertyType), row)))
                .ToList();
            if (setters.Count == 0) continue;
            var byKey = Expression.Lambda<Func<T, bool>>(
                Expression.Equal(Expression.Property(row, key), SugarExpressions.Parameter(key.GetValue(entity), key.PropertyType)), row);
            affected += await db.Set<T>().Where(byKey).ExecuteUpdateAsync(b => setters.ForEach(s => Set(b, s.Column, s.Value)), cancellationToken);
        }
        return affected;
    }

    private static readonly MethodInfo SetProperty = typeof(UpdateSettersBuilder<T>).GetMethods()
        .Single(m => m.Name == nameof(UpdateSettersBuilder<T>.SetProperty) && m.GetParameters()[1].ParameterType.IsGenericType
                     && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>));

    private static void Set(UpdateSettersBuilder<T> builder, LambdaExpression column, LambdaExpression value)
    {
        var type = column.ReturnType;
        var typedValue = Expression.Lambda(typeof(Func<,>).MakeGenericType(typeof(T), type),
            SugarExpressions.Rewrite(value.Body.Type == type ? value.Body : Expression.Convert(value.Body, type)), value.Parameters);
        SetProperty.MakeGenericMethod(type).Invoke(builder, [column, typedValue]);
    }
}
