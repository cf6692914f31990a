/*
 * Checks budget versions end to end: creating a draft tree, releasing it, listing and paging
 * versions, opening a new draft from a released version, and deleting drafts. The release test
 * also waits on MessageProbe.Received for the section use counts published over CAP, which arrive
 * asynchronously. The last test puts two projects in one database and checks, through the
 * X-Project-Id header, that reads and mapping rows stay with their project.
 */
using System.Net;
using System.Text.Json;
using RenneVik.HardCost.Request;

namespace HardCost.Tests;

[Collection("app")]
public sealed class BudgetVersionTests(AppFixture fixture) : AppTests(fixture)
{
    [Fact]
    public async Task Create_and_release_store_the_version_lock_the_nodes_and_count_the_sections()
    {
        // The request carries project 7, and the body is expected to be the literal text true.
        var created = await app.SendAsync(HttpMethod.Post, "budget-trees/create", new { id = 0, version = "", trees = TreeData.Trees() }, projectId: 7);
        Assert.Equal("true", await created.Content.ReadAsStringAsync());
        // concat_ws joins id, project and a flag for ModifyTime within the last minute; the split
        // parts become a tuple through the var pattern.
        var (versionId, projectId, modified) = await app.ScalarAsync<string>(
            """SELECT concat_ws(',', "Id", "ProjectId", "ModifyTime" > now() - interval '1 minute') FROM "BudgetVersion" WHERE "IsTemp" """).ContinueWith(t => t.Result.Split(',') switch { var p => (long.Parse(p[0]), p[1], p[2]) });
        Assert.Equal(("7", "t"), (projectId, modified));
        Assert.Equal(7, await app.ScalarAsync<int>("""SELECT count(*) FROM "BudgetTrees" WHERE "BVId" = $1 AND "IsCanDeleted" """, versionId));

        var released = await app.SendAsync(HttpMethod.Post, "budget-version/release", new { id = versionId, theme = "首版", version = "V1" }, projectId: 7);
        Assert.Equal("true", await released.Content.ReadAsStringAsync());
        // Release clears IsCanDeleted on all seven nodes; releasing the same version again answers
        // 400.
        Assert.Equal(0, await app.ScalarAsync<int>("""SELECT count(*) FROM "BudgetTrees" WHERE "BVId" = $1 AND "IsCanDeleted" """, versionId));
        Assert.Equal(HttpStatusCode.BadRequest, (await app.SendAsync(HttpMethod.Post, "budget-version/release", new { id = versionId }, projectId: 7)).StatusCode);

        // Filtering on ProjectId 7 keeps other projects' messages out; waiting for two lets both
        // arrive before the exact count is checked.
        var counts = await AppFixture.EventuallyAsync(() => Task.FromResult(MessageProbe.Received.OfType<DepartmentUseNumRequest>().Where(r => r.ProjectId == 7).ToList()), l => l.Count >= 2);
        Assert.Equal(2, counts.Count);
        Assert.All(counts, c => Assert.True(c.IsAdd));
        // Each message adds one use for each of the two sections.
        Assert.All(counts, c => Assert.Equal([(TreeData.SectionA, 1), (TreeData.SectionB, 1)], c.UseNum.Select(u => (u.Value, u.Text)).Order()));
    }

    [Fact]
    public async Task Page_lists_the_stored_versions()
    {
        Assert.True(await app.PostAsync<bool>("budget-version/set", new { theme = "Alpha", version = "V1" }));
        Assert.True(await app.PostAsync<bool>("budget-version/set", new { theme = "Beta", isTemp = true }));

        // One row per page sorted by Theme ascending: the total counts both versions, and the
        // single item is Alpha.
        var page = await app.PostAsync<PageOf<VersionRow>>("budget-version/page", new { page = 1, size = 1, orderBy = "Theme", isDesc = false });
        Assert.Equal((2, "Alpha"), (page.Total, page.Items.Single().Theme));
        var list = await app.PostAsync<List<VersionRow>>("budget-version/list", new { });
        Assert.Equal("Beta", (await app.GetAsync<VersionRow>($"budget-version/get?id={list[0].Id}")).Theme);
        // The anonymous member list[0].Id keeps the name Id, sent as "id", so this set updates the
        // version rather than adding one.
        Assert.True(await app.PostAsync<bool>("budget-version/set", new { list[0].Id, theme = "丙" }));
        Assert.Equal("丙", (await app.GetAsync<VersionRow>($"budget-version/get?id={list[0].Id}")).Theme);
    }

    [Fact]
    public async Task A_new_draft_copies_the_released_tree_and_only_a_draft_can_be_deleted()
    {
        var released = await TreeData.CreateReleasedAsync(app);
        var draft = await app.PostAsync<long>($"budget-version/new-budget-version/{released}", new { });
        Assert.NotEqual(released, draft);
        // While the draft exists, asking for another from the same released version answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.SendAsync(HttpMethod.Post, $"budget-version/new-budget-version/{released}")).StatusCode);

        Assert.Equal(7, await app.ScalarAsync<int>("""SELECT count(*) FROM "BudgetTrees" WHERE "BVId" = $1""", draft));
        // Counts draft nodes whose ParentId points outside the draft; zero means the copy points
        // parents at copied nodes, not at the released ones.
        Assert.Equal(0, await app.ScalarAsync<int>(
            """SELECT count(*) FROM "BudgetTrees" c WHERE c."BVId" = $1 AND (c."ParentId" <> 0 AND NOT EXISTS (SELECT 1 FROM "BudgetTrees" p WHERE p."Id" = c."ParentId" AND p."BVId" = $1))""", draft));
        Assert.True(await app.PostAsync<bool>("budget-trees/create", new { id = released, version = "", trees = TreeData.Trees() }));
        // After a create aimed at the released id, both versions are expected unchanged: the draft
        // with an empty Version and the released one as V1 with its seven nodes.
        Assert.Equal($"{draft}:t:|{released}:f:V1", await app.ScalarAsync<string>(
            """SELECT string_agg(concat("Id", ':', "IsTemp", ':', "Version"), '|' ORDER BY "IsTemp" DESC) FROM "BudgetVersion" """));
        Assert.Equal(7, await app.ScalarAsync<int>("""SELECT count(*) FROM "BudgetTrees" WHERE "BVId" = $1""", released));

        // delete-temp-v refuses the released version with 400; deleting the draft removes it and
        // its nodes, leaving one version and seven nodes.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.SendAsync(HttpMethod.Delete, $"budget-version/delete-temp-v/{released}")).StatusCode);
        Assert.True(await app.CallAsync<bool>(HttpMethod.Delete, $"budget-version/delete-temp-v/{draft}"));
        Assert.Equal(7, await app.ScalarAsync<int>("""SELECT count(*) FROM "BudgetTrees" """));
        Assert.Equal(1, await app.ScalarAsync<int>("""SELECT count(*) FROM "BudgetVersion" """));
    }

    [Fact]
    public async Task Each_project_reads_only_its_own_versions_trees_and_mappings()
    {
        await TreeData.CreateReleasedAsync(app);
        // The second project's tree has a root and one type-2 child with object 103.
        var other = new[] { TreeData.Node("项目", 0, 1, children: [TreeData.Node("其它", 2, 103)]) };
        var created = await app.SendAsync(HttpMethod.Post, "budget-trees/create", new { id = 0, version = "", trees = other }, projectId: 2);
        Assert.Equal("true", await created.Content.ReadAsStringAsync());
        var draft = await app.ScalarAsync<long>("""SELECT "Id" FROM "BudgetVersion" WHERE "ProjectId" = 2""");
        await app.SendAsync(HttpMethod.Post, "budget-version/release", new { id = draft, version = "V1" }, projectId: 2);

        // Project 1 still sees its two sections and one version, so nothing from project 2 leaks
        // into its reads.
        var engineer = await app.GetAsync<List<JsonElement>>("budget-trees/engineer-tree");
        Assert.Equal(2, engineer.Single().GetProperty("children").GetArrayLength());
        Assert.Single(await app.PostAsync<List<VersionRow>>("budget-version/list", new { }));

        Assert.True(await app.PostAsync<bool>("budget-main-mapping/set", new { departmentId = 5, cmId = 6, parentId = 1 }));
        await app.SendAsync(HttpMethod.Post, "budget-main-mapping/set", new { departmentId = 5, cmId = 6, parentId = 2 }, projectId: 2);
        // The same department and list pair set from two projects gives one row per project, each
        // with its own parentId.
        Assert.Equal("1:1,2:2", await app.ScalarAsync<string>(
            """SELECT string_agg(concat("ProjectId", ':', "ParentId"), ',' ORDER BY "ProjectId") FROM "BudgetMainMapping" WHERE "DepartmentId" = 5"""));
    }

    /// <summary>
    /// Shape for reading version JSON; matching is case-insensitive under the web options, and
    /// other properties in the response are ignored.
    /// </summary>
    private sealed record VersionRow(long Id, string Theme, string Version, bool IsTemp);
}
