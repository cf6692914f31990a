/*
 * Rebuilds a nested tree from a flat list by grouping nodes on ParentId and attaching each group
 * under its parent, starting from rootId.
 */
using System.Collections.Generic;
using System.Linq;
using RenneVik.HardCost.Response;

namespace RenneVik.HardCost.Service.Extensions;

internal static class TreeHelper
{
    internal static IEnumerable<T> GetTree<T>(this IEnumerable<T> request, long rootId = 0) where T : BaseBudgetNodeTreeResponse<T>
    {
        var result = new List<T>();
        BuildTreeRecursive(request.ToLookup(g => g.ParentId), result, rootId);
        return result;
    }

    private static void BuildTreeRecursive<T>(ILookup<long, T> lookup, List<T> container, long parentId = 0) where T : BaseBudgetNodeTreeResponse<T>
    {
        // A missing key gives an empty group, which ends the recursion at the leaves.
        foreach (var child in lookup[parentId])
        {
            container.Add(child);
            BuildTreeRecursive(lookup, child.Children, child.Id);
        }
    }
}
