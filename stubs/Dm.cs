// Stand-in for the string helper of the DM database provider (Dm.util), which no registry serves.
namespace Dm.util;

public static class StringExtensions
{
    public static bool isEmpty(this string? value) => string.IsNullOrEmpty(value);
}
