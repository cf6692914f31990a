/*
 * Flattens nested append requests into a pre-order list, giving each node a new Id, its parent's
 * Id as ParentId, and a BMMId. The list then goes to BudgetMainMappingProcessor, and only the
 * first row of each repeated triple is kept. Top-level items keep the ParentId they arrive with,
 * so only those with 0 become roots for the mapping pass.
 */
using System;
using System.Collections.Generic;
using RenneVik.HardCost.DataEntity;
using RenneVik.Enums;
using RenneVik.HardCost.Request;

namespace RenneVik.HardCost.Service.Extensions;

internal class TreeAnalysisHelper
{
    /// <summary>
    /// budgetMains is not read. The returned mapping list holds the BudgetMainMapping rows of the
    /// flattened nodes, one per ProjectId, DepartmentId and CMId.
    /// </summary>
    internal static (List<BaseBudgetTreesRequest>, List<BudgetMainMapping>) AnalysisTree(IEnumerable<AppendBudgetTreesRequest> request,
        IEnumerable<BudgetMainMapping> budgetMains)
    {
        var trees = new List<BaseBudgetTreesRequest>();
        var mainMappings = new List<BudgetMainMapping>();
        foreach (var item in request)
        {
            // The Id must be set before recursing, since the children copy it into ParentId.
            item.Id = Yitter.IdGenerator.YitIdHelper.NextId();
            item.BMMId = item.ObjectId;
            trees.Add(item);
            if (item.Children.HasVal())
            {
                DFS(item.Children, trees, mainMappings, item.Id, item.BMMId, null);
            }
        }

        mainMappings.AddRange(BudgetMainMappingProcessor.GeneratePaths(trees).DistinctBy(m => (m.ProjectId, m.DepartmentId, m.CMId)));
        return (trees, mainMappings);
    }

    /// <summary>
    /// 深度优先遍历实现。
    /// </summary>
    private static void DFS(IEnumerable<AppendBudgetTreesRequest> children, List<BaseBudgetTreesRequest> trees,
        List<BudgetMainMapping> mainMappings, long parentId, long bmmId, BudgetMainMapping? mappingModel)
    {
        foreach (var item in children)
        {
            item.Id = Yitter.IdGenerator.YitIdHelper.NextId();
            item.ParentId = parentId;
            // Material nodes inherit the BMMId passed down from the parent, so a chain of material
            // nodes keeps the ID of its nearest non-material ancestor, or of the top-level item.
            item.BMMId = item.Type == BudgetTreeType.Material ? bmmId : item.ObjectId;
            trees.Add(item);
            if (item.Children.HasVal())
            {
                DFS(item.Children, trees, mainMappings, item.Id, item.BMMId, null);
            }
        }
    }
}
