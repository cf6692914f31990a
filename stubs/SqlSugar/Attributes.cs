// Stand-in for SqlSugarCore, which no registry serves: the mapping attributes and SqlFunc that the
// entities and services use. The tables are made and read through EF Core (see SugarDbContext).
namespace SqlSugar;

public enum OrderByType { Asc, Desc }

[AttributeUsage(AttributeTargets.Class)]
public sealed class SugarTable(string tableName, string? tableDescription = null) : Attribute
{
    public string TableName => tableName;
    public string? TableDescription => tableDescription;
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class SugarColumn : Attribute
{
    public string? ColumnDescription { get; set; }
    public bool IsPrimaryKey { get; set; }
    public string? DefaultValue { get; set; }
    public int Length { get; set; }
    public int DecimalDigits { get; set; }
    /// <summary>Written on insert, never on update.</summary>
    public bool IsOnlyIgnoreUpdate { get; set; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class SugarIndex(string indexName, string fieldName1, OrderByType sortType1, string fieldName2, OrderByType sortType2,
    string fieldName3, OrderByType sortType3, bool isUnique = false) : Attribute
{
    public string IndexName => indexName;
    public string[] Fields => [fieldName1, fieldName2, fieldName3];
    public bool IsUnique => isUnique;
}

/// <summary>SQL functions; they only have a meaning inside a query expression.</summary>
public static class SqlFunc
{
    public static bool Contains(string thisValue, string parameterValue) => throw InQueryOnly();
    public static int AggregateCount<T>(T thisValue) => throw InQueryOnly();
    public static TResult AggregateSum<TResult>(TResult thisValue) => throw InQueryOnly();
    public static int RowNumber(object orderByField) => throw InQueryOnly();

    private static NotSupportedException InQueryOnly() => new("SqlFunc is only meaningful inside a query expression.");
}
