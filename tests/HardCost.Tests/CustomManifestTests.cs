/*
 * Exercises the custom manifest HTTP endpoints in one pass: set creates or updates, list and page
 * read back, get reads one record, and delete removes it. A second delete of the same id is
 * expected to fail. Later steps reuse the id returned by the first set.
 */
using System.Net;

namespace HardCost.Tests;

[Collection("app")]
public sealed class CustomManifestTests(AppFixture fixture) : AppTests(fixture)
{
    [Fact]
    public async Task Records_are_set_by_name_or_id_listed_paged_and_deleted()
    {
        var id = await app.PostAsync<long>("custom-manifest/set", new { name = "清单A" });
        // Setting an existing name without an id returns the same id, so the name acts as a key.
        Assert.Equal(id, await app.PostAsync<long>("custom-manifest/set", new { name = "清单A" }));
        await app.PostAsync<long>("custom-manifest/set", new { name = "清单B" });

        var list = await app.PostAsync<List<Row>>("custom-manifest/list", new { });
        Assert.Equal(["清单A", "清单B"], list.Select(r => r.Name).Order());
        // No project id is sent, yet each row carries project 1.
        Assert.All(list, r => Assert.Equal(1, r.ProjectId));
        var page = await app.PostAsync<PageOf<Row>>("custom-manifest/page", new { page = 2, size = 1, orderBy = "Name", isDesc = false });
        Assert.Equal((2, "清单B"), (page.Total, page.Items.Single().Name));

        Assert.Equal(id, await app.PostAsync<long>("custom-manifest/set", new { id, name = "清单C" }));
        Assert.Equal("清单C", (await app.GetAsync<Row>($"custom-manifest/get?id={id}")).Name);
        Assert.True(await app.CallAsync<bool>(HttpMethod.Delete, $"custom-manifest/delete?id={id}"));
        var missing = await app.SendAsync(HttpMethod.Delete, $"custom-manifest/delete?id={id}");
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("d1005", await missing.Content.ReadAsStringAsync());
    }

    private sealed record Row(long Id, long ProjectId, string Name);
}

public sealed record PageOf<T>(List<T> Items, int Page, int PageSize, int Total);
