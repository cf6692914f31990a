/*
 * Turns a flat list of budget tree nodes into mapping rows by walking down from every node whose
 * ParentId is 0. Each descendant yields one row with the root's ObjectId as ProjectId. CMId comes
 * from the nearest Custom node, the node itself included, and DepartmentId is the node's own
 * ObjectId only when it is a Department.
 */
using System.Collections.Generic;
using System.Linq;
using RenneVik.HardCost.DataEntity;
using RenneVik.Enums;
using RenneVik.HardCost.Request;

namespace RenneVik.HardCost.Service.Extensions;

internal class BudgetMainMappingProcessor
{
    /// <summary>
    /// 核心方法：根据节点集合生成树并返回维度。
    /// </summary>
    internal static List<BudgetMainMapping> GeneratePaths(IEnumerable<BaseBudgetTreesRequest> nodes)
    {
        // 建立key为parentId的集合
        var childrenMap = nodes.Where(n => n.ParentId != 0)
            .GroupBy(n => n.ParentId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // 找到所有项目根节点
        var rootNode = nodes.Where(g => g.ParentId == 0).ToList();

        // 存储最终结果
        var allPaths = new List<BudgetMainMapping>();
        // Roots add no row themselves, so a root without children yields nothing.
        foreach (var root in rootNode)
        {
            // 开始遍历所有路径
            DFS(root, new BudgetMainMapping() { ProjectId = root.ObjectId }, childrenMap, allPaths);
        }

        return allPaths;
    }

    /// <summary>
    /// 深度优先遍历实现。
    /// </summary>
    private static void DFS(BaseBudgetTreesRequest node, BudgetMainMapping model, Dictionary<long, List<BaseBudgetTreesRequest>> childrenMap,
        List<BudgetMainMapping> result)
    {
        // 如果没有子节点，说明是一条路径的终点
        if (!childrenMap.ContainsKey(node.Id))
        {
            return;
        }

        // 遍历所有子节点
        foreach (var child in childrenMap[node.Id])
        {
            // Example: project 10, a custom child 5, a department grandchild 7 and a material node
            // below it give (10,0,5), (10,7,5) and (10,0,5); the caller removes the repeats.
            var model2 = new BudgetMainMapping()
            {
                Id = Yitter.IdGenerator.YitIdHelper.NextId(),
                ProjectId = model.ProjectId,
                CMId = child.Type == BudgetTreeType.Custom ? child.ObjectId : model.CMId,
                DepartmentId = child.Type == BudgetTreeType.Department ? child.ObjectId : 0,
            };
            result.Add(model2);
            // 继续递归
            DFS(child, model2, childrenMap, result);
        }
    }
}
