// Stand-in for SqlSugarCore: rewrites the SqlSugar idioms of the services' expressions into forms
// that EF Core translates to SQL: SqlFunc.Contains and RowNumber, DateTime.ToString("yyyyMM")
// comparisons and a local list's Any with several conditions.
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace SqlSugar;

internal static class SugarExpressions
{
    public static T Rewrite<T>(T expression) where T : Expression => (T)new Rewriter().Visit(expression);

    /// <summary>A value that EF Core sends as a parameter.</summary>
    public static Expression Parameter(object? value, Type type) =>
        Expression.Convert(Expression.Field(Expression.Constant(new StrongBox<object?>(value)), nameof(StrongBox<object>.Value)), type);

    public static Expression StripConvert(Expression expression) =>
        expression is UnaryExpression { NodeType: ExpressionType.Convert } convert ? StripConvert(convert.Operand) : expression;

    /// <summary>The members of x => x.A or x => new { x.A, x.B }.</summary>
    public static IEnumerable<MemberExpression> Members(Expression body) => StripConvert(body) switch
    {
        NewExpression n => n.Arguments.Select(StripConvert).Cast<MemberExpression>(),
        MemberInitExpression m => m.Bindings.Cast<MemberAssignment>().Select(b => (MemberExpression)StripConvert(b.Expression)),
        var e => [(MemberExpression)e],
    };

    public static Expression Replace(Expression body, Expression from, Expression to) => new Replacer(from, to).Visit(body);

    private sealed class Replacer(Expression from, Expression to) : ExpressionVisitor
    {
        public override Expression? Visit(Expression? node) => node == from ? to : base.Visit(node);
    }

    private sealed class Rewriter : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (node.Method.DeclaringType == typeof(SqlFunc) && node.Method.Name == nameof(SqlFunc.Contains))
                return Expression.Call(Visit(node.Arguments[0]), typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!, Visit(node.Arguments[1]));
            if (node.Method.DeclaringType == typeof(SqlFunc) && node.Method.Name == nameof(SqlFunc.RowNumber))
            {
                var field = Visit(StripConvert(node.Arguments[0]));
                // Only a DateTime ordering column has a matching SugarDbFunctions overload, so
                // RowNumber over any other type fails here. SqlSugar's RowNumber orders by a
                // column of any type.
                return Expression.Call(typeof(SugarDbFunctions).GetMethod(nameof(SugarDbFunctions.RowNumber), [field.Type])!, field);
            }
            if (node.Method.Name == nameof(Enumerable.Any) && node.Arguments.Count == 2 && node.Method.DeclaringType == typeof(Enumerable)
                && IsLocal(node.Arguments[0]) && StripQuote(node.Arguments[1]) is LambdaExpression condition)
            {
                // list.Any(r => cond(r, row)) becomes cond(list[0], row) || cond(list[1], row) || ...
                var items = ((System.Collections.IEnumerable)Expression.Lambda(node.Arguments[0]).Compile().DynamicInvoke()!).Cast<object>();
                return Visit(items.Select(item => Replace(condition.Body, condition.Parameters[0], Parameter(item, condition.Parameters[0].Type)))
                    .Aggregate((Expression)Expression.Constant(false), Expression.OrElse));
            }
            return base.VisitMethodCall(node);
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            // a.ToString("yyyyMM") == b.ToString("yyyyMM") becomes a.Year * 100 + a.Month == b.Year * 100 + b.Month
            if (node.NodeType is ExpressionType.Equal or ExpressionType.NotEqual && YearMonth(node.Left) is { } left && YearMonth(node.Right) is { } right)
                return Expression.MakeBinary(node.NodeType, Visit(left), Visit(right));
            return base.VisitBinary(node);
        }

        private static Expression? YearMonth(Expression e) =>
            e is MethodCallExpression { Method.Name: nameof(ToString), Object: { Type: var t } date, Arguments: [ConstantExpression { Value: "yyyyMM" }] } && t == typeof(DateTime)
                ? Expression.Add(Expression.Multiply(Expression.Property(date, nameof(DateTime.Year)), Expression.Constant(100)), Expression.Property(date, nameof(DateTime.Month)))
                : null;

        private static Expression StripQuote(Expression e) => e is UnaryExpression { NodeType: ExpressionType.Quote } q ? q.Operand : e;

        private static bool IsLocal(Expression e)
        {
            var finder = new ParameterFinder();
            finder.Visit(e);
            return !finder.Found && !typeof(IQueryable).IsAssignableFrom(e.Type);
        }
    }

    private sealed class ParameterFinder : ExpressionVisitor
    {
        public bool Found { get; private set; }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            Found = true;
            return node;
        }
    }
}
