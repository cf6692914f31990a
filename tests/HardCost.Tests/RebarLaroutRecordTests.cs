/*
 * Tests the rebar layout endpoints: detailed and coarse records whose derived fields the service
 * computes, Excel export, applying quantities, soft deletion, and plain set and get by id. Records
 * are read back through the list endpoint for one section. TreeData supplies the section and
 * material ids.
 */
using System.Net;
using System.Text.Json;
using MiniExcelLibs;
using static HardCost.Tests.TreeData;

namespace HardCost.Tests;

[Collection("app")]
public sealed class RebarLaroutRecordTests(AppFixture fixture) : AppTests(fixture)
{
    [Fact]
    public async Task A_detailed_record_derives_length_bars_and_tonnage_from_the_spec()
    {
        // With size 2.5 and designQuantity 10, the record must show totalSize 25 (size times
        // designQuantity), theoreticaRoots 3 and tonnage 23.98.
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set-rebar-detail", new { bmmId = SectionA, materialId = RebarA, size = 2.5m, designQuantity = 10, rootNumber = 3 }));
        var record = await OnlyRecordAsync();
        Assert.Equal((25m, 3, 23.98m), (record.GetProperty("totalSize").GetDecimal(), record.GetProperty("theoreticaRoots").GetInt32(), record.GetProperty("tonnage").GetDecimal()));

        var id = record.GetProperty("id").GetInt64();
        // The update omits materialId and keeps the same id; totalSize follows the new size, 5 ×
        // 10 = 50, and theoreticaRoots becomes 6.
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set-rebar-detail", new { id, bmmId = SectionA, size = 5m, designQuantity = 10, rootNumber = 6 }));
        record = await OnlyRecordAsync();
        Assert.Equal((id, 50m, 6), (record.GetProperty("id").GetInt64(), record.GetProperty("totalSize").GetDecimal(), record.GetProperty("theoreticaRoots").GetInt32()));

        // A zero size is refused with InconsistentParameters, and Concrete, a material of the tree
        // that is not rebar, is refused with 400 as well.
        var refused = await app.SendAsync(HttpMethod.Post, "rebar-larout-record/set-rebar-detail", new { bmmId = SectionA, materialId = RebarA, size = 0m, designQuantity = 10, rootNumber = 3 });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("InconsistentParameters", await refused.Content.ReadAsStringAsync());
        var notRebar = await app.SendAsync(HttpMethod.Post, "rebar-larout-record/set-rebar-detail", new { bmmId = SectionA, materialId = Concrete, size = 1m, designQuantity = 1, rootNumber = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, notRebar.StatusCode);
    }

    [Fact]
    public async Task A_coarse_record_derives_the_bars_from_the_tonnage()
    {
        // Only tonnage 30 and rootNumber 2 are sent; the record must show theoreticaRoots 3, size
        // 9, designQuantity 2 and totalSize 18, again size times designQuantity (9 × 2).
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set-rebar", new { bmmId = SectionA, materialId = RebarB, tonnage = 30m, rootNumber = 2 }));
        var record = await OnlyRecordAsync();
        Assert.Equal((3, 9m, 18m, 2), (record.GetProperty("theoreticaRoots").GetInt32(), record.GetProperty("size").GetDecimal(),
            record.GetProperty("totalSize").GetDecimal(), record.GetProperty("designQuantity").GetInt32()));
    }

    [Fact]
    public async Task Records_are_exported_applied_and_deleted_softly()
    {
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set-rebar-detail", new { bmmId = SectionA, materialId = RebarA, size = 3m, designQuantity = 4, rootNumber = 2 }));
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set-rebar", new { bmmId = SectionA, materialId = RebarB, tonnage = 10m, rootNumber = 1 }));
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set-rebar", new { bmmId = SectionB, materialId = RebarB, tonnage = 10m, rootNumber = 1 }));

        // Only the two SectionA records are exported, numbered 1 and 2; the SectionB record is
        // left out.
        var export = await app.SendAsync(HttpMethod.Post, "rebar-larout-record/export", new { bmmId = SectionA });
        var rows = (await new MemoryStream(await export.Content.ReadAsByteArrayAsync()).QueryAsync(useHeaderRow: true)).Cast<IDictionary<string, object>>().ToList();
        Assert.Equal([1d, 2d], rows.Select(r => Convert.ToDouble(r["RowNumber"])).Order());
        Assert.Contains(rows, r => Convert.ToDecimal(r["Tonnage"]) == 0.01m);
        // A section with no records yields 204 No Content instead of an empty file.
        Assert.Equal(HttpStatusCode.NoContent, (await app.SendAsync(HttpMethod.Post, "rebar-larout-record/export", new { bmmId = 999 })).StatusCode);

        var list = await app.PostAsync<List<JsonElement>>("rebar-larout-record/list", new { bmmId = SectionA });
        var (first, second) = (list[0].GetProperty("id").GetInt64(), list[1].GetProperty("id").GetInt64());
        // set-apply-quantity takes key and value pairs of record id and quantity; the applied
        // quantity changes while designQuantity stays as listed.
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set-apply-quantity", new[] { new { key = first, value = 2 } }));
        var applied = await app.GetAsync<JsonElement>($"rebar-larout-record/get?id={first}");
        Assert.Equal((2, list[0].GetProperty("designQuantity").GetInt32()), (applied.GetProperty("applyQuantity").GetInt32(), applied.GetProperty("designQuantity").GetInt32()));

        // The path form of delete returns true even for a record already deleted.
        Assert.True(await app.CallAsync<bool>(HttpMethod.Delete, $"rebar-larout-record/delete/{first}"));
        Assert.True(await app.CallAsync<bool>(HttpMethod.Delete, $"rebar-larout-record/delete/{first}"));
        Assert.True(await app.CallAsync<bool>(HttpMethod.Delete, $"rebar-larout-record/delete?id={second}"));
        // Soft-deleted rows vanish from list and page, yet both remain in the table with IsDeleted
        // set.
        Assert.Empty(await app.PostAsync<List<JsonElement>>("rebar-larout-record/list", new { bmmId = SectionA }));
        Assert.Equal(0, (await app.PostAsync<PageOf<JsonElement>>("rebar-larout-record/page", new { bmmId = SectionA, page = 1 })).Total);
        Assert.Equal(2, await app.ScalarAsync<int>("""SELECT count(*) FROM "RebarLaroutRecord" WHERE "IsDeleted" """));
        // Unlike the path form, the query form of delete reports DataNotExists for a record
        // already deleted.
        Assert.Contains("DataNotExists", await (await app.SendAsync(HttpMethod.Delete, $"rebar-larout-record/delete?id={second}")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Records_are_set_and_read_by_key()
    {
        // The plain set takes the specification text and rootNumber directly; a second set with
        // the id changes rootNumber from 4 to 8.
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set", new { bmmId = SectionB, materialId = RebarB, specifications = "Φ16", rootNumber = 4 }));
        var id = (await OnlyRecordAsync(SectionB)).GetProperty("id").GetInt64();
        Assert.True(await app.PostAsync<bool>("rebar-larout-record/set", new { id, bmmId = SectionB, materialId = RebarB, specifications = "Φ16", rootNumber = 8 }));
        Assert.Equal(8, (await app.GetAsync<JsonElement>($"rebar-larout-record/get?id={id}")).GetProperty("rootNumber").GetInt32());
    }

    /// <summary>
    /// Single makes a test fail unless the section has exactly one visible record.
    /// </summary>
    private async Task<JsonElement> OnlyRecordAsync(long bmmId = SectionA) =>
        (await app.PostAsync<List<JsonElement>>("rebar-larout-record/list", new { bmmId })).Single();
}
