namespace RenneVik
{
    /// <summary>A value with its text.</summary>
    public class ValueText<TValue, TText>
    {
        public TValue Value { get; set; } = default!;
        public TText Text { get; set; } = default!;
    }

    /// <summary>A value with an id, a text, a second text, a unit and a date.</summary>
    public class ValueText<TId, TValue, TText, TText2>
    {
        public TId Id { get; set; } = default!;
        public TValue Value { get; set; } = default!;
        public TText Text { get; set; } = default!;
        public TText2 Text2 { get; set; } = default!;
        public string? Unit { get; set; }
        public DateTime StatDate { get; set; }
    }

    /// <summary>Texts by key from the settings section L, else the default given.</summary>
    public static class L
    {
        public static string Get(string key, string defaultValue) => App.Configuration[$"L:{key}"] ?? defaultValue;
    }

    public interface IDataEntity { }
    public interface IEntity { }
    public interface IBaseId { long Id { get; set; } }
    public interface IName { }
    public interface IHierarchy { }
    public interface ICreateBy { long CreateBy { get; set; } }
    public interface ICreateTime { DateTime CreateTime { get; set; } }
    public interface IModifyBy { long ModifyBy { get; set; } }
    public interface IModifyTime { DateTime ModifyTime { get; set; } }
    public interface IProjectId { long ProjectId { get; set; } }
    public interface IOwnerId { long OwnerId { get; set; } }

    public static class ValueExtensions
    {
        /// <summary>Not null, not empty, and for a value type not its default.</summary>
        public static bool HasVal<T>(this T? value) => value switch
        {
            null => false,
            System.Collections.IEnumerable items => items.GetEnumerator().MoveNext(),
            _ => !EqualityComparer<T>.Default.Equals(value, default),
        };

        public static bool IsEmpty(this string? value) => string.IsNullOrWhiteSpace(value);

        /// <summary>Runs the predicate on every item, one after another, and tells whether it held for any.</summary>
        public static async Task<bool> AnyAwaitAsync<T>(this Task<IEnumerable<T>> source, Func<T, Task<bool>> predicate)
        {
            var any = false;
            foreach (var item in await source)
                any = await predicate(item) || any;
            return any;
        }
    }
}

namespace RenneVik.Attributes
{
    /// <summary>An entity that has a table in the database.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SysTableAttribute : Attribute { }
}

namespace RenneVik.Request
{
    /// <summary>A page of rows, ordered by OrderBy (a property name) when given.</summary>
    public class BasePageRequest
    {
        public int Page { get; set; } = 1;
        public int Size { get; set; } = 20;
        public string? OrderBy { get; set; }
        public bool? IsDesc { get; set; }
    }
}

namespace RenneVik.Response
{
    public interface IPagedList<T>
    {
        IEnumerable<T> Items { get; }
        int Page { get; }
        int PageSize { get; }
        int Total { get; }
    }

    public class PagedList<T> : IPagedList<T>
    {
        public IEnumerable<T> Items { get; set; } = [];
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int Total { get; set; }
    }
}
