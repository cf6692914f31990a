/*
 * Tests the month material statistics endpoints: plain CRUD, the day-stat import that folds daily
 * quantities into one row per month and adds unknown materials to the budget tree, and the excess
 * warning that compares month quantities with the released tree. The last two tests start by
 * creating and releasing the tree from TreeData.
 */
using System.Net;
using System.Text.Json;
using static HardCost.Tests.TreeData;

namespace HardCost.Tests;

[Collection("app")]
public sealed class MonthStatOfMaterialsTests(AppFixture fixture) : AppTests(fixture)
{
    [Fact]
    public async Task Records_are_set_listed_paged_and_deleted()
    {
        Assert.True(await app.PostAsync<bool>("month-stat-of-materials/set", new { projectId = 1, bmmId = SectionA, materialId = RebarA, quantity = 2m, statDate = "2026-03-01" }));
        // Set yields only a bool, so the id is read from the list, which holds just this one row.
        var row = (await app.PostAsync<List<JsonElement>>("month-stat-of-materials/list", new { })).Single();
        var id = row.GetProperty("id").GetInt64();
        Assert.True(await app.PostAsync<bool>("month-stat-of-materials/set", new { id, projectId = 1, bmmId = SectionA, materialId = RebarA, quantity = 5m, statDate = "2026-03-01" }));
        var page = await app.PostAsync<PageOf<JsonElement>>("month-stat-of-materials/page", new { page = 1, size = 5 });
        Assert.Equal((1, 5m), (page.Total, page.Items.Single().GetProperty("quantity").GetDecimal()));
        Assert.Equal(1, (await app.GetAsync<JsonElement>($"month-stat-of-materials/get?id={id}")).GetProperty("projectId").GetInt64());
        Assert.True(await app.CallAsync<bool>(HttpMethod.Delete, $"month-stat-of-materials/delete?id={id}"));
        var missing = await app.SendAsync(HttpMethod.Delete, $"month-stat-of-materials/delete?id={id}");
        // A second delete of the same id reports DataNotFound in the body.
        Assert.Contains("DataNotFound", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Daily_statistics_fill_the_month_of_their_date_and_add_new_materials_to_the_tree()
    {
        var versionId = await CreateReleasedAsync(app);
        // Each call sends a one-element array with the same material and the given date and
        // quantity.
        object Day(string date, decimal quantity) => new[] { new
        {
            projectId = 1, bmmId = SectionA, materialId = 3002L, materialName = "扣件式钢管", materialCode = "KJ-48", unit = "m",
            quantity, statDate = date, ip = "10.0.0.8", client = "pda", macAddress = "00:11", @operator = "张三", operatorId = 9,
        } };

        Assert.True(await app.PostAsync<bool>("month-stat-of-materials/set-materials-day-stat", Day("2026-03-15", 4m)));
        Assert.True(await app.PostAsync<bool>("month-stat-of-materials/set-materials-day-stat", Day("2026-03-20", 6m)));
        Assert.True(await app.PostAsync<bool>("month-stat-of-materials/set-materials-day-stat", Day("2026-04-02", 1m)));

        // The new material is stored as a type 6 tree node whose parent is the SectionA node of
        // the released version.
        Assert.Equal(await NodeIdAsync(app, versionId, SectionA), await app.ScalarAsync<long>(
            """SELECT "ParentId" FROM "BudgetTrees" WHERE "ObjectId" = 3002 AND "BVId" = $1 AND "Type" = 6 AND "BMMId" = $2""", versionId, SectionA));
        // The 15 and 20 March quantities, 4 and 6, add up to 10 in a single row dated 2026-03-01,
        // while 2 April starts a separate April row; Year holds 2026 for both.
        Assert.Equal("2026-03-01 2026 10.00 |2026-04-01 2026 1.00 10.0.0.8", await app.ScalarAsync<string>(
            """SELECT string_agg(concat(to_char("StatDate", 'YYYY-MM-DD'), ' ', "Year", ' ', to_char("Quantity", 'FM990.00'), ' ', "Ip"), '|' ORDER BY "StatDate") FROM "MonthStatOfMaterials" """));
    }

    [Fact]
    public async Task An_excess_warns_each_user_of_the_project_with_the_warning_menu()
    {
        await CreateReleasedAsync(app);
        Assert.True(await app.PostAsync<bool>("month-stat-of-materials/set", new { projectId = 1, bmmId = SectionA, materialId = RebarA, quantity = 9m, statDate = "2026-03-01" }));
        // RebarA has 10 in the tree and only 9 is recorded, so the call succeeds without sending
        // anything.
        Assert.True(await app.PostAsync<bool>("month-stat-of-materials/send-excess-warning", new { projectId = 1, bmmId = SectionA, materialId = RebarA }));
        Assert.Empty(app.Notifications);

        Assert.True(await app.PostAsync<bool>("month-stat-of-materials/set-materials-day-stat",
            new[] { new { projectId = 1, bmmId = SectionA, materialId = RebarA, quantity = 3m, statDate = "2026-03-09" },
                    new { projectId = 1, bmmId = SectionB, materialId = RebarB, quantity = 6m, statDate = "2026-03-09" } }));
        // The day stat adds 3 to the existing March row, giving 12 against 10 for RebarA, and 6
        // against 5 for RebarB; each of the two users gets one warning per section, four in all.
        var sent = app.Notifications.ToList();
        Assert.Equivalent(new[] { (1L, "基础工程", "螺纹钢Φ12"), (1L, "主体结构", "螺纹钢Φ16"), (2L, "基础工程", "螺纹钢Φ12"), (2L, "主体结构", "螺纹钢Φ16") },
            sent.Select(n => (n.UserId, n.Params["CostStructure"], n.Params["MaterialName"])), strict: true);
        Assert.All(sent, n => Assert.Equal((8001, 1L), (n.Type, n.ProjectId)));
    }
}
