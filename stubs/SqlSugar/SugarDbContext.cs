// Stand-in for SqlSugarCore: the EF Core context on PostgreSQL that SqlSugarClient hands on to. Its
// model is made from the entity types given at start: key, table, nullable text and SugarIndex.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace SqlSugar;

public sealed class SugarEntityTypes(IReadOnlyList<Type> types)
{
    public IReadOnlyList<Type> Types => types;
}

public sealed class SugarDbContext(DbContextOptions<SugarDbContext> options, SugarEntityTypes entityTypes) : DbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        foreach (var type in entityTypes.Types)
        {
            var entity = modelBuilder.Entity(type);
            foreach (var property in type.GetProperties().Where(p => p.GetCustomAttribute<SugarColumn>()?.IsPrimaryKey == true))
                entity.Property(property.Name).ValueGeneratedNever();
            // Precision is fixed at 18 here, while SqlSugar takes a decimal's precision from
            // Length.
            foreach (var property in type.GetProperties().Where(p => p.GetCustomAttribute<SugarColumn>()?.DecimalDigits > 0))
                entity.Property(property.Name).HasPrecision(18, property.GetCustomAttribute<SugarColumn>()!.DecimalDigits);
            // Length is never read, so text columns get no size limit. SqlSugar makes a string
            // column with a Length a varchar of that size.
            foreach (var property in type.GetProperties().Where(p => p.PropertyType == typeof(string)))
                entity.Property(property.Name).IsRequired(false);
            foreach (var index in type.GetCustomAttributes<SugarIndex>())
                entity.HasIndex(index.Fields).IsUnique(index.IsUnique).HasDatabaseName(index.IndexName);
        }

        // ROW_NUMBER() OVER (ORDER BY x), which SqlFunc.RowNumber stands for.
        foreach (var method in typeof(SugarDbFunctions).GetMethods(BindingFlags.Public | BindingFlags.Static))
            modelBuilder.HasDbFunction(method).HasTranslation(args => new SqlUnaryExpression(ExpressionType.Convert,
                new RowNumberExpression([], [new OrderingExpression(args[0], true)], new LongTypeMapping("bigint")),
                typeof(int), new IntTypeMapping("integer")));
    }
}

public static class SugarDbFunctions
{
    public static int RowNumber(DateTime orderByField) => throw new NotSupportedException();
}

public static class SqlSugarServiceCollectionExtensions
{
    /// <summary>Registers SqlSugarClient over PostgreSQL for the given entity types.</summary>
    public static IServiceCollection AddSqlSugar(this IServiceCollection services, string connectionString, IEnumerable<Type> entityTypes)
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        services.AddSingleton(new SugarEntityTypes([.. entityTypes]));
        services.AddDbContext<SugarDbContext>(o => o.UseNpgsql(connectionString));
        services.AddScoped<SqlSugarClient>();
        return services;
    }
}
