/*
 * Holds the fixed budget tree used by the tests, along with helpers to create and release it and
 * to look up node ids. The constants serve as the ObjectIds of the tree nodes and as the bmmId and
 * materialId values sent in requests, so tests can name the same section or material on both
 * sides.
 */
namespace HardCost.Tests;

/// <summary>A project with two sections and their materials, as the budget tree requests send it.</summary>
public static class TreeData
{
    public const long SectionA = 101, SectionB = 102, RebarA = 1001, RebarB = 1002, Concrete = 2001, Formwork = 3001;

    /// <summary>
    /// objectCode is built from objectId, unit is always t, and children default to an empty array.
    /// </summary>
    public static object Node(string name, int type, long objectId, decimal quantity = 0, int bigType = 0, string category = "", int sort = 1, object[]? children = null) =>
        new { name, type, objectId, objectCode = $"C{objectId}", quantity, unit = "t", materialBigType = bigType, category, sort, children = children ?? [] };

    public static object[] Trees() =>
    [
        Node("项目", 0, 1, category: "3", children:
        [
            Node("基础工程", 2, SectionA, category: "1", children:
            [
                Node("螺纹钢Φ12", 6, RebarA, 10, 2, "1"),
                Node("混凝土C30", 6, Concrete, 100, 1, "1", 2),
                Node("木模板", 6, Formwork, 50, 0, "1", 3),
            ]),
            Node("主体结构", 2, SectionB, category: "2", sort: 2, children: [Node("螺纹钢Φ16", 6, RebarB, 5, 2, "2")]),
        ]),
    ];

    /// <summary>Creates the tree under a new version, releases it as V1 and returns the version id.</summary>
    public static async Task<long> CreateReleasedAsync(AppFixture app)
    {
        Assert.True(await app.PostAsync<bool>("budget-trees/create", new { id = 0, version = "", trees = Trees() }));
        // The query has no filter, so it expects the create to have made the only version row.
        var versionId = await app.ScalarAsync<long>("""SELECT "Id" FROM "BudgetVersion" """);
        Assert.True(await app.PostAsync<bool>("budget-version/release", new { id = versionId, theme = "首版", version = "V1" }));
        return versionId;
    }

    /// <summary>
    /// Looks up the tree node for an object within one version, such as the SectionA node that new
    /// materials hang under.
    /// </summary>
    public static Task<long> NodeIdAsync(AppFixture app, long versionId, long objectId) =>
        app.ScalarAsync<long>("""SELECT "Id" FROM "BudgetTrees" WHERE "BVId" = $1 AND "ObjectId" = $2""", versionId, objectId);
}
