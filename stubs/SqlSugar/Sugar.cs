// Stand-in for SqlSugarCore: the expression building behind SugarQueryable (ordering, mapping by
// name, join rows and GroupBy with SqlFunc aggregates).
using System.Linq.Expressions;

namespace SqlSugar;

internal static class Sugar
{
    /// <summary>OrderBy on x => x.A, or on x => new { x.A, x.B } as OrderBy(A).ThenBy(B).</summary>
    public static IQueryable<T> Order<T>(IQueryable<T> query, LambdaExpression key, bool descending)
    {
        var body = SugarExpressions.StripConvert(key.Body);
        var parts = body is NewExpression n ? n.Arguments.Select(SugarExpressions.StripConvert) : [body];
        var first = true;
        foreach (var part in parts)
        {
            // Each call starts again with OrderBy, so a second OrderBy on the same query replaces
            // the earlier ordering in EF Core. SqlSugar instead appends chained OrderBy calls as
            // further ORDER BY columns.
            var method = (first ? "OrderBy" : "ThenBy") + (descending ? "Descending" : "");
            query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, [typeof(T), part.Type],
                query.Expression, Expression.Quote(Expression.Lambda(part, key.Parameters))));
            first = false;
        }
        return query;
    }

    /// <summary>x => new TResult { P = x.P, ... } for each property both types have.</summary>
    public static Expression<Func<T, TResult>> MapByName<T, TResult>(IReadOnlySet<string> ignored)
    {
        var row = Expression.Parameter(typeof(T), "row");
        var bindings = typeof(TResult).GetProperties().Where(d => d.CanWrite && !ignored.Contains(d.Name))
            .Select(d => (Target: d, Source: typeof(T).GetProperty(d.Name)))
            .Where(p => p.Source is not null && Convertible(p.Source.PropertyType, p.Target.PropertyType))
            .Select(p => Expression.Bind(p.Target, Convert(Expression.Property(row, p.Source!), p.Target.PropertyType)));
        return Expression.Lambda<Func<T, TResult>>(Expression.MemberInit(Expression.New(typeof(TResult)), bindings), row);
    }

    /// <summary>The same lambda over TOther, each member of T taken by name from TOther.</summary>
    public static Expression<Func<TOther, TResult>> ByName<T, TOther, TResult>(Expression<Func<T, TResult>> lambda)
    {
        var row = Expression.Parameter(typeof(TOther), "row");
        return Expression.Lambda<Func<TOther, TResult>>(new Renamer(lambda.Parameters[0], row).Visit(lambda.Body), row);
    }

    /// <summary>A lambda over the tables of a join, over its JoinRow instead.</summary>
    public static Expression<Func<JoinRow<T, T2>, TResult>> OnRow<T, T2, TResult>(LambdaExpression lambda)
    {
        var row = Expression.Parameter(typeof(JoinRow<T, T2>), "row");
        var body = SugarExpressions.Replace(lambda.Body, lambda.Parameters[0], Expression.Property(row, nameof(JoinRow<T, T2>.A)));
        if (lambda.Parameters.Count > 1)
            body = SugarExpressions.Replace(body, lambda.Parameters[1], Expression.Property(row, nameof(JoinRow<T, T2>.B)));
        return Expression.Lambda<Func<JoinRow<T, T2>, TResult>>(SugarExpressions.Rewrite(body), row);
    }

    /// <summary>
    /// GroupBy(key).Select(selector) where the selector reads the key's columns and
    /// SqlFunc.AggregateCount/AggregateSum: query.GroupBy(key).Select(g => selector with g.Key, g.Count(), g.Sum(...)).
    /// </summary>
    public static IQueryable<TResult> GroupSelect<T, TResult>(IQueryable<T> query, LambdaExpression key, Expression<Func<T, TResult>> selector)
    {
        var row = selector.Parameters[0];
        var keyBody = SugarExpressions.Replace(SugarExpressions.StripConvert(key.Body), key.Parameters[0], row);
        var grouping = Expression.Parameter(typeof(IGrouping<,>).MakeGenericType(keyBody.Type, typeof(T)), "g");
        var body = new GroupRewriter(row, keyBody, grouping).Visit(selector.Body);
        var grouped = Expression.Call(typeof(Queryable), nameof(Queryable.GroupBy), [typeof(T), keyBody.Type],
            query.Expression, Expression.Quote(Expression.Lambda(keyBody, row)));
        return query.Provider.CreateQuery<TResult>(Expression.Call(typeof(Queryable), nameof(Queryable.Select), [grouping.Type, typeof(TResult)],
            grouped, Expression.Quote(Expression.Lambda(body, grouping))));
    }

    private static bool Convertible(Type from, Type to) =>
        to.IsAssignableFrom(from) || Nullable.GetUnderlyingType(to) == from
        || (from.IsEnum && to == Enum.GetUnderlyingType(from)) || (to.IsEnum && from == Enum.GetUnderlyingType(to));

    private static Expression Convert(Expression e, Type to) => e.Type == to ? e : Expression.Convert(e, to);

    private sealed class Renamer(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
    {
        protected override Expression VisitMember(MemberExpression node) =>
            node.Expression == from ? Expression.Property(to, node.Member.Name) : base.VisitMember(node);
    }

    private sealed class GroupRewriter(ParameterExpression row, Expression key, ParameterExpression grouping) : ExpressionVisitor
    {
        private static readonly Microsoft.EntityFrameworkCore.Query.ExpressionEqualityComparer Same = Microsoft.EntityFrameworkCore.Query.ExpressionEqualityComparer.Instance;

        public override Expression? Visit(Expression? node)
        {
            if (node is null) return null;
            if (Same.Equals(node, key)) return Expression.Property(grouping, "Key");
            // A column of a composite key new { x.A, x.B } is g.Key.A.
            if (key is NewExpression composite && composite.Arguments.Select((a, i) => (a, i)).FirstOrDefault(p => Same.Equals(p.a, node)) is ({ } _, var index))
                return Expression.MakeMemberAccess(Expression.Property(grouping, "Key"), composite.Members![index]);
            return base.Visit(node);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node) => node.Method.DeclaringType == typeof(SqlFunc) ? node.Method.Name switch
        {
            nameof(SqlFunc.AggregateCount) => Expression.Call(typeof(Enumerable), nameof(Enumerable.Count), [row.Type], grouping),
            nameof(SqlFunc.AggregateSum) => Expression.Call(typeof(Enumerable), nameof(Enumerable.Sum), [row.Type], grouping,
                Expression.Lambda(node.Arguments[0], row)),
            _ => base.VisitMethodCall(node),
        } : base.VisitMethodCall(node);
    }
}
