/*
 * Checks the budget-main-mapping endpoints over HTTP and BudgetMainMappingService.CreateOrGetAsync
 * called directly from a service scope. The first test shows that setting the same department and
 * list pair again updates the one row instead of adding a second, then reads, pages and deletes
 * it. The second feeds a six-node tree to CreateOrGetAsync twice and checks which mapping rows are
 * stored and that both calls return the same ids.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.HardCost.Request;
using RenneVik.HardCost.Service;

namespace HardCost.Tests;

[Collection("app")]
public sealed class BudgetMainMappingTests(AppFixture fixture) : AppTests(fixture)
{
    [Fact]
    public async Task A_repeated_section_and_list_pair_updates_its_row()
    {
        // The first call leaves out projectId, so the project comes from the default header (1);
        // the second names project 1 and another parentId for the same pair 5/6.
        Assert.True(await app.PostAsync<bool>("budget-main-mapping/set", new { departmentId = 5, cmId = 6, parentId = 1 }));
        Assert.True(await app.PostAsync<bool>("budget-main-mapping/set", new { projectId = 1, departmentId = 5, cmId = 6, parentId = 2 }));
        // Single() fails if the second set inserted a row instead of updating, and the row must
        // carry the later parentId 2.
        var row = (await app.PostAsync<List<JsonElement>>("budget-main-mapping/list", new { })).Single();
        Assert.Equal((2, 1), (row.GetProperty("parentId").GetInt64(), row.GetProperty("projectId").GetInt64()));
        Assert.Equal(1, (await app.PostAsync<PageOf<JsonElement>>("budget-main-mapping/page", new { page = 1 })).Total);

        var id = row.GetProperty("id").GetInt64();
        Assert.Equal(5, (await app.GetAsync<JsonElement>($"budget-main-mapping/get?id={id}")).GetProperty("departmentId").GetInt64());
        Assert.True(await app.CallAsync<bool>(HttpMethod.Delete, $"budget-main-mapping/delete?id={id}"));
        // Deleting an id that no longer exists answers 400 rather than a false result.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.SendAsync(HttpMethod.Delete, $"budget-main-mapping/delete?id={id}")).StatusCode);
    }

    [Fact]
    public async Task The_mapping_rows_of_a_node_list_are_stored_once_and_their_ids_returned()
    {
        BaseBudgetTreesRequest Node(long id, long parentId, int type, long objectId) =>
            new() { Id = id, ParentId = parentId, Type = (RenneVik.Enums.BudgetTreeType)type, ObjectId = objectId };
        // The root (type 0, object 9) supplies the project id 9 of the stored rows. Type-2 nodes
        // 301 and 302 become departments: 301 sits under the type-5 node 55 and gets CMId 55,
        // while 302 hangs straight off the root and gets CMId 0. A further row with department 0
        // and CMId 55 stands for node 55, and the type-6 nodes add none, giving three rows.
        var nodes = new[] { Node(1, 0, 0, 9), Node(2, 1, 5, 55), Node(3, 2, 2, 301), Node(4, 3, 6, 1001), Node(5, 3, 6, 1002), Node(6, 1, 2, 302) };

        async Task<List<(long, long)>> CreateOrGetAsync()
        {
            // A fresh scope per call, like a separate request, so the two calls share no scoped
            // services.
            using var scope = app.Factory.Services.CreateScope();
            var result = await scope.ServiceProvider.GetRequiredService<BudgetMainMappingService>().CreateOrGetAsync(nodes);
            // Pairs are (department id, mapping id), sorted so the comparisons don't depend on the
            // order the service returns them.
            return [.. result.Select(r => (r.Value, r.Text)).Order()];
        }

        var first = await CreateOrGetAsync();
        Assert.Equal([0L, 301L, 302L], first.Select(r => r.Item1));
        // The second call on the same nodes must find the stored rows and return the same ids
        // instead of inserting new ones.
        Assert.Equal(first, await CreateOrGetAsync());
        Assert.Equal("0:55:" + first[0].Item2 + ",301:55:" + first[1].Item2 + ",302:0:" + first[2].Item2, await app.ScalarAsync<string>(
            """SELECT string_agg(concat("DepartmentId", ':', "CMId", ':', "Id"), ',' ORDER BY "DepartmentId") FROM "BudgetMainMapping" WHERE "ProjectId" = 9"""));
    }
}
