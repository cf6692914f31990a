/*
 * End-to-end tests for the budget-trees endpoints, run on the sample tree and helpers in TreeData.
 * Most tests start from TreeData.CreateReleasedAsync, whose result they use as the version id.
 * They find nodes with NodeIdAsync by version and object id, call an endpoint, and check the JSON
 * or query the rows directly. Usage is entered through month-stat-of-materials/set via
 * SetUsageAsync, and lofting records through rebar-larout-record/set-rebar-detail, so the reports
 * are checked against figures the test put in.
 */
using System.Net;
using System.Text.Json;
using MiniExcelLibs;
using static HardCost.Tests.TreeData;

namespace HardCost.Tests;

[Collection("app")]
public sealed class BudgetTreesTests(AppFixture fixture) : AppTests(fixture)
{
    [Fact]
    public async Task Legacy_create_stores_the_tree_with_its_mappings_and_append_adds_after_the_siblings()
    {
        // The legacy route takes the bare node array and stores it under a draft version (IsTemp),
        // with all seven nodes still deletable.
        Assert.True(await app.PostAsync<bool>("budget-trees", Trees()));
        var versionId = await app.ScalarAsync<long>("""SELECT "Id" FROM "BudgetVersion" WHERE "IsTemp" """);
        Assert.Equal(7, await app.ScalarAsync<int>("""SELECT count(*) FROM "BudgetTrees" WHERE "BVId" = $1 AND "IsCanDeleted" """, versionId));
        // Pairs are CMId:DepartmentId for project 1: a row with department 0 and one each for
        // sections 101 and 102.
        Assert.Equal("0:0,0:101,0:102", await app.ScalarAsync<string>(
            """SELECT string_agg(concat("CMId", ':', "DepartmentId"), ',' ORDER BY "DepartmentId") FROM "BudgetMainMapping" WHERE "ProjectId" = 1"""));
        // The three children of the node for object 101 are numbered 1, 2, 3 in order.
        Assert.Equal("1,2,3", await app.ScalarAsync<string>(
            """SELECT string_agg("Sort"::text, ',' ORDER BY "Sort") FROM "BudgetTrees" WHERE "ParentId" = (SELECT "Id" FROM "BudgetTrees" WHERE "ObjectId" = 101)"""));
        // Posting the same tree again for the project is expected to return false instead of
        // storing another set.
        Assert.False(await app.PostAsync<bool>("budget-trees", Trees()));

        var sectionA = await NodeIdAsync(app, versionId, SectionA);
        // The appended node is expected at Sort 4, after the three existing children, and at Level
        // 1.
        Assert.True(await app.PostAsync<bool>("budget-trees/append",
            new[] { new { parentId = sectionA, bvId = versionId, bmmId = SectionA, type = 5, objectId = 501L, name = "自定义" } }));
        Assert.Equal("4|1", await app.ScalarAsync<string>("""SELECT concat("Sort", '|', "Level") FROM "BudgetTrees" WHERE "ObjectId" = 501"""));
        // Two nodes in one append request without bmmId are both stored, giving three with the
        // first.
        Assert.True(await app.PostAsync<bool>("budget-trees/append",
            new[] { new { parentId = sectionA, bvId = versionId, type = 2, objectId = 502L, name = "垫层" }, new { parentId = sectionA, bvId = versionId, type = 2, objectId = 503L, name = "砖胎膜" } }));
        Assert.Equal(3, await app.ScalarAsync<int>("""SELECT count(*) FROM "BudgetTrees" WHERE "ObjectId" BETWEEN 501 AND 503"""));
    }

    [Fact]
    public async Task A_unit_of_work_that_fails_leaves_no_rows()
    {
        // The 3000-character name makes the request fail; finding no BudgetVersion row afterwards
        // shows nothing from the request was kept, not even the version.
        var response = await app.SendAsync(HttpMethod.Post, "budget-trees/create",
            new { id = 0, trees = new[] { Node(new string('长', 3000), 0, 1) } });
        Assert.False(response.IsSuccessStatusCode);
        Assert.Equal(0, await app.ScalarAsync<int>("""SELECT count(*) FROM "BudgetVersion" """));
    }

    [Fact]
    public async Task Quantities_remarks_names_and_big_types_are_set()
    {
        var versionId = await CreateReleasedAsync(app);
        var formwork = await NodeIdAsync(app, versionId, Formwork);
        Assert.True(await app.PostAsync<bool>("budget-trees/set-quantity", new[] { new { id = formwork, quantity = 60m, remark = "加量" } }));
        // The second call sends only a remark, and the quantity read back is still 60, so a
        // missing quantity leaves the stored one unchanged.
        Assert.True(await app.PostAsync<bool>("budget-trees/set-quantity", new[] { new { id = formwork, remark = "只改备注" } }));
        Assert.True(await app.PostAsync<bool>("budget-trees/set-material-big-type", new { value = new[] { formwork }, text = 3 }));
        // Name and major are updated on every node whose ObjectId is the section id, as checked
        // below.
        Assert.True(await app.PostAsync<bool>("budget-trees/deparment", new { departmentId = SectionA, departmentName = "地基", major = "土建" }));

        var node = await app.GetAsync<JsonElement>($"budget-trees/get?id={formwork}");
        Assert.Equal((60m, "只改备注", 3), (node.GetProperty("quantity").GetDecimal(), node.GetProperty("remark").GetString(), node.GetProperty("materialBigType").GetInt32()));
        Assert.Equal("地基|土建", await app.ScalarAsync<string>("""SELECT concat("Name", '|', "Major") FROM "BudgetTrees" WHERE "ObjectId" = $1""", SectionA));
    }

    [Fact]
    public async Task The_trees_are_read_nested_by_category_latest_version_and_completion()
    {
        var versionId = await CreateReleasedAsync(app);
        var byCategory = await app.PostAsync<List<JsonElement>>("budget-trees/get-budget-tree", new { category = 2 });
        // Category 2 is expected to leave one node per level, so Path gives a single chain from
        // root to material.
        Assert.Equal("项目>主体结构>螺纹钢Φ16", Path(byCategory.Single()));

        var engineer = await app.GetAsync<List<JsonElement>>("budget-trees/engineer-tree");
        Assert.Equal(2, engineer.Single().GetProperty("children").GetArrayLength());
        // The root has two sections and the first has three children.
        Assert.Equal(3, engineer.Single().GetProperty("children")[0].GetProperty("children").GetArrayLength());

        // Set straight in the database to mark section B complete without going through an
        // endpoint.
        await app.ExecuteAsync("""UPDATE "BudgetTrees" SET "IsComplete" = true WHERE "ObjectId" = $1""", SectionB);
        var open = await app.GetAsync<List<JsonElement>>("budget-trees/get-app-budget-tree");
        // Without the flag, the completed section is left out and the remaining section is
        // expected with no children; with /true both sections come back.
        Assert.Equal(["基础工程"], open.Single().GetProperty("children").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        Assert.Equal(0, open.Single().GetProperty("children")[0].GetProperty("children").GetArrayLength());
        Assert.Equal(2, (await app.GetAsync<List<JsonElement>>("budget-trees/get-app-budget-tree/true")).Single().GetProperty("children").GetArrayLength());
    }

    [Fact]
    public async Task Section_statistics_are_numbered_by_place_and_sort()
    {
        var versionId = await CreateReleasedAsync(app);
        var rows = await app.GetAsync<List<JsonElement>>($"budget-trees/budget-quantity-stat-tree/{versionId}");
        // Keyed by object id; ToDictionary throws on a duplicate, so each object must appear once
        // in the list.
        var serials = rows.ToDictionary(r => r.GetProperty("objectId").GetInt64(), r => r.GetProperty("serialNumber").GetString());
        // The root is "1", its sections "1-1" and "1-2"; Formwork is third under section A (1-1-3)
        // and RebarB first under section B (1-2-1).
        Assert.Equal(("1", "1-1", "1-2", "1-1-3", "1-2-1"), (serials[1], serials[SectionA], serials[SectionB], serials[Formwork], serials[RebarB]));
    }

    [Fact]
    public async Task Draft_nodes_can_be_deleted_and_released_ones_are_refused()
    {
        Assert.True(await app.PostAsync<bool>("budget-trees/create", new { id = 0, trees = Trees() }));
        var versionId = await app.ScalarAsync<long>("""SELECT "Id" FROM "BudgetVersion" """);
        // Deleting from the draft succeeds; after release, deleting another node answers 400, and
        // six rows remain: seven minus the draft deletion.
        Assert.True(await app.PostAsync<bool>("budget-trees/del-budget-tree-node", new[] { await NodeIdAsync(app, versionId, Formwork) }));
        Assert.True(await app.PostAsync<bool>("budget-version/release", new { id = versionId, version = "V1" }));

        var refused = await app.SendAsync(HttpMethod.Post, "budget-trees/del-budget-tree-node", new[] { await NodeIdAsync(app, versionId, Concrete) });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal(6, await app.ScalarAsync<int>("""SELECT count(*) FROM "BudgetTrees" """));
    }

    [Fact]
    public async Task Material_reports_sum_usage_by_month_section_and_node()
    {
        await CreateReleasedAsync(app);
        // The first day of the current month, so every usage row falls on a month start: 2 last
        // month and 3 this month for RebarA in section A, and 7 for RebarB in section B.
        var thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        await SetUsageAsync(SectionA, RebarA, 2m, thisMonth.AddMonths(-1));
        await SetUsageAsync(SectionA, RebarA, 3m, thisMonth);
        await SetUsageAsync(SectionB, RebarB, 7m, thisMonth);

        var report = await app.PostAsync<PageOf<JsonElement>>("budget-trees/page-stat",
            new { page = 1, size = 10, materialBigType = 2, keyword = "Φ12", startDate = thisMonth.AddMonths(-1) });
        var row = report.Items.Single();
        Assert.Equal((10m, 5m), (row.GetProperty("budgetQuantity").GetDecimal(), row.GetProperty("totalQuantity").GetDecimal()));
        Assert.Equal([2m, 3m, 0m], row.GetProperty("monthQuantity").EnumerateArray().Select(m => m.GetProperty("text").GetDecimal()));

        var byNode = await app.GetAsync<List<JsonElement>>("budget-trees/rebar-larout-record-stat");
        // Per node, RebarA sums to 5 over both months and RebarB to 7.
        Assert.Equal([(RebarA, 5m), (RebarB, 7m)], byNode.Select(n => (n.GetProperty("objectId").GetInt64(), n.GetProperty("overQuantity").GetDecimal())).Order());

        var quantity = await app.PostAsync<JsonElement>("budget-trees/get-material-quantity", new { objectId = SectionA, materialId = RebarA });
        // Value is the budget quantity of 10 and text the used 5.
        Assert.Equal((10m, 5m), (quantity.GetProperty("value").GetDecimal(), quantity.GetProperty("text").GetDecimal()));
    }

    [Fact]
    public async Task Materials_of_a_section_show_their_summed_usage_and_only_their_own_lofting_records()
    {
        var versionId = await CreateReleasedAsync(app);
        var thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        await SetUsageAsync(SectionA, RebarA, 2m, thisMonth.AddMonths(-1));
        await SetUsageAsync(SectionA, RebarA, 3m, thisMonth);
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set-rebar-detail", new { bmmId = SectionA, materialId = RebarA, size = 3m, designQuantity = 6, rootNumber = 2 }));
        // This record is for section B, so it must not appear among section A's lofting items
        // below.
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set-rebar-detail", new { bmmId = SectionB, materialId = RebarA, size = 1m, designQuantity = 1, rootNumber = 1 }));
        var sectionA = await NodeIdAsync(app, versionId, SectionA);

        var rebars = await app.PostAsync<List<JsonElement>>("budget-trees/get-material-items", new { id = sectionA, isRebar = true });
        var rebar = rebars.Single();
        Assert.Equal((RebarA, 10m, 5m), (rebar.GetProperty("id").GetInt64(), rebar.GetProperty("quantity").GetDecimal(), rebar.GetProperty("useQuantity").GetDecimal()));
        var lofting = rebar.GetProperty("rebarLoftingItems").EnumerateArray().Single();
        Assert.Equal((SectionA, 9m, "Φ12"), (lofting.GetProperty("bmmId").GetInt64(), lofting.GetProperty("singleLength").GetDecimal(), lofting.GetProperty("specifications").GetString()));

        var others = await app.PostAsync<List<JsonElement>>("budget-trees/get-material-items", new { id = sectionA });
        // Without isRebar, only Formwork is expected among section A's items.
        Assert.Equal([Formwork], others.Select(o => o.GetProperty("id").GetInt64()));
        var outside = await app.PostAsync<PageOf<JsonElement>>("budget-trees/get-out-material-items", new { id = sectionA, page = 1, size = 2 });
        // Materials outside section A: 5 in total, a page of size 2 returns two, and Formwork,
        // which is inside A, is not among them.
        Assert.Equal((5, 2), (outside.Total, outside.Items.Count));
        Assert.DoesNotContain(outside.Items, o => o.GetProperty("id").GetInt64() == Formwork);
        var outsideRebars = await app.PostAsync<PageOf<JsonElement>>("budget-trees/get-out-material-items", new { id = sectionA, isRebar = true, page = 1, size = 10 });
        Assert.Equal([1002L, 1003L], outsideRebars.Items.Select(o => o.GetProperty("id").GetInt64()));
    }

    [Fact]
    public async Task Rebar_lofting_figures_and_concrete_items_come_from_the_views_and_the_warehouse()
    {
        var versionId = await CreateReleasedAsync(app);
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set-rebar-detail", new { bmmId = SectionA, materialId = RebarA, size = 4.5m, designQuantity = 10, rootNumber = 5 }));
        var stat = await app.GetAsync<List<JsonElement>>($"budget-trees/rebars-lofting-stat/{await NodeIdAsync(app, versionId, SectionA)}");
        var row = stat.Single();
        // Adding 2.962 means riceWeight itself is expected to be 0.888.
        Assert.Equal(("C1001", "Φ12", 3.85m), (row.GetProperty("code").GetString(), row.GetProperty("specifications").GetString(), row.GetProperty("riceWeight").GetDecimal() + 2.962m));
        // The weights follow from those figures: 45 × 0.888 / 1000 = 0.03996 completed, leaving 10
        // − 0.03996 of the budget of 10.
        Assert.Equal((5m, 45m, 0.03996m, 10m - 0.03996m), (row.GetProperty("completeNum").GetDecimal(), row.GetProperty("completeLength").GetDecimal(),
            row.GetProperty("completeWeight").GetDecimal(), row.GetProperty("remainingWeight").GetDecimal()));

        var concrete = await app.PostAsync<List<JsonElement>>("budget-trees/get-budget-concrete-items", new[] { new { materialId = Concrete }, new { materialId = Formwork }, new { materialId = 2002L } });
        // Formwork is expected to be missing from the result, and material 2002 present with
        // quantity 0.
        Assert.Equal([(Concrete, 100m), (2002L, 0m)], concrete.Select(c => (c.GetProperty("materialId").GetInt64(), c.GetProperty("quantity").GetDecimal())).Order());
    }

    [Fact]
    public async Task Section_completion_is_staged_then_committed_or_discarded()
    {
        var versionId = await CreateReleasedAsync(app);
        var sectionA = await NodeIdAsync(app, versionId, SectionA);
        Assert.Equal(0, await app.GetAsync<int>($"budget-trees/exists-temp-data/{versionId}"));
        Assert.True(await app.PostAsync<bool>("budget-trees/set-department", new { id = versionId, departments = new[] { new { id = sectionA, completeQuantity = 40m, isComplete = true } } }));
        // set-department stages the figures in the temp fields; exists-temp-data goes from 0 to 1.
        Assert.Equal(1, await app.GetAsync<int>($"budget-trees/exists-temp-data/{versionId}"));

        // value false discards the staged figures: TempCompleteQuantity back to 0 and
        // IsTempComplete false. The float8 cast prints 0 and 40 without numeric scale digits.
        Assert.True(await app.PostAsync<bool>("budget-trees/copy-data", new { key = versionId, value = false }));
        Assert.Equal("0|f", await app.ScalarAsync<string>("""SELECT concat("TempCompleteQuantity"::float8, '|', "IsTempComplete") FROM "BudgetTrees" WHERE "Id" = $1""", sectionA));
        Assert.True(await app.PostAsync<bool>("budget-trees/set-department", new { id = versionId, departments = new[] { new { id = sectionA, completeQuantity = 40m, isComplete = true } } }));
        // value true commits: CompleteQuantity becomes 40 and IsComplete true, and no staged data
        // remains.
        Assert.True(await app.PostAsync<bool>("budget-trees/copy-data", new { key = versionId, value = true }));
        Assert.Equal("40|t", await app.ScalarAsync<string>("""SELECT concat("CompleteQuantity"::float8, '|', "IsComplete") FROM "BudgetTrees" WHERE "Id" = $1""", sectionA));
        Assert.Equal(0, await app.GetAsync<int>($"budget-trees/exists-temp-data/{versionId}"));
    }

    [Fact]
    public async Task The_section_list_exports_as_xlsx_with_serial_numbers()
    {
        var versionId = await CreateReleasedAsync(app);
        await SetUsageAsync(SectionA, Concrete, 2m, new DateTime(2026, 3, 1));
        // Two months of Concrete usage in section A, 2 and 3, should export as a
        // TotalConsumeQuantity of 5.
        await SetUsageAsync(SectionA, Concrete, 3m, new DateTime(2026, 4, 1));
        var response = await app.SendAsync(HttpMethod.Get, $"budget-trees/export/{versionId}");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType?.MediaType);
        // With the header row, each row is a dictionary keyed by column name.
        var rows = (await new MemoryStream(await response.Content.ReadAsByteArrayAsync()).QueryAsync(useHeaderRow: true)).Cast<IDictionary<string, object>>().ToList();
        // Seven rows, the same as the number of nodes in the sample tree.
        Assert.Equal(7, rows.Count);
        Assert.Contains(rows, r => (string)r["SerialNumber"] == "1-1-2" && (string)r["Name"] == "混凝土C30" && Convert.ToDecimal(r["TotalConsumeQuantity"]) == 5m);
        // An id that names no version answers 400 instead of an empty file.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.SendAsync(HttpMethod.Get, "budget-trees/export/1")).StatusCode);
    }

    [Fact]
    public async Task The_cost_structure_of_a_material_is_its_section_path_and_budget()
    {
        await CreateReleasedAsync(app);
        var structure = await app.PostAsync<JsonElement>("budget-trees/get-cost-structure", new { projectId = 1, bmmId = SectionA, materialId = Formwork });
        // Text is the section's name and value the material node with its budget quantity of 50.
        Assert.Equal(("基础工程", "木模板", 50m), (structure.GetProperty("text").GetString(),
            structure.GetProperty("value").GetProperty("name").GetString(), structure.GetProperty("value").GetProperty("quantity").GetDecimal()));
        // For another project the same ids give 204, and no body.
        Assert.Equal(HttpStatusCode.NoContent, (await app.SendAsync(HttpMethod.Post, "budget-trees/get-cost-structure", new { projectId = 2, bmmId = SectionA, materialId = Formwork })).StatusCode);
    }

    [Fact]
    public async Task Records_are_set_listed_paged_and_deleted()
    {
        Assert.True(await app.PostAsync<bool>("budget-trees/set", new { name = "甲", bvId = 5, type = 2 }));
        var id = (await app.PostAsync<List<JsonElement>>("budget-trees/list", new { })).Single().GetProperty("id").GetInt64();
        // With an id, set updates the same record instead of inserting, so the page holds one row
        // with the new name.
        Assert.True(await app.PostAsync<bool>("budget-trees/set", new { id, name = "乙", bvId = 5 }));
        var page = await app.PostAsync<PageOf<JsonElement>>("budget-trees/page", new { page = 1, size = 5 });
        Assert.Equal((1, "乙"), (page.Total, page.Items.Single().GetProperty("name").GetString()));
        Assert.True(await app.CallAsync<bool>(HttpMethod.Delete, $"budget-trees/delete?id={id}"));
        // A second delete of the same id answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.SendAsync(HttpMethod.Delete, $"budget-trees/delete?id={id}")).StatusCode);
    }

    /// <summary>
    /// Records one monthly usage figure for project 1; the year is repeated from statDate.
    /// </summary>
    private Task SetUsageAsync(long bmmId, long materialId, decimal quantity, DateTime statDate) =>
        app.PostAsync<bool>("month-stat-of-materials/set", new { projectId = 1, bmmId, materialId, quantity, statDate, year = statDate.Year });

    /// <summary>
    /// Appends "&gt;" plus the child's own path for every child in turn, so it reads as a path from
    /// root to leaf only when each level has at most one child.
    /// </summary>
    private static string Path(JsonElement node) =>
        node.GetProperty("name").GetString() + string.Concat(node.GetProperty("children").EnumerateArray().Select(c => ">" + Path(c)));
}
