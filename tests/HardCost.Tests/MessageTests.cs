/*
 * Publishes Set, Sync and Delete messages for several entities and checks their effects in the
 * database. It then checks that the material stat message writes month rows, extends the budget
 * tree and sends excess notifications. Message handling is asynchronous, so each check polls with
 * EventuallyAsync until its condition holds.
 */
using System.Text.Json;
using RenneVik.CAP;
using RenneVik.Enums;
using RenneVik.HardCost.Request;
using static HardCost.Tests.TreeData;

namespace HardCost.Tests;

[Collection("app")]
public sealed class MessageTests(AppFixture fixture) : AppTests(fixture)
{
    [Theory]
    [InlineData("CustomManifest", """{"Name":"甲"}""", """{"Name":"乙"}""")]
    [InlineData("BudgetMainMapping", """{"DepartmentId":5,"CMId":6}""", """{"DepartmentId":7,"CMId":8}""")]
    [InlineData("BudgetVersion", """{"Theme":"甲"}""", """{"Theme":"乙"}""")]
    [InlineData("BudgetTrees", """{"Name":"甲","BVId":3}""", """{"Name":"乙","BVId":3}""")]
    [InlineData("MonthStatOfMaterials", """{"BMMId":101,"MaterialId":1001,"Quantity":2}""", """{"BMMId":101,"MaterialId":1002,"Quantity":3}""")]
    [InlineData("RebarLaroutRecord", """{"BMMId":101,"MaterialId":1001,"RootNumber":2}""", """{"BMMId":101,"MaterialId":1002,"RootNumber":3}""")]
    public async Task Set_sync_and_delete_messages_reach_their_service(string entity, string set, string sync)
    {
        // RebarLaroutRecord deletes softly, so its rows are counted only while IsDeleted is false;
        // other entities are counted as a whole.
        var count = $"""SELECT count(*) FROM "{entity}" """ + (entity == "RebarLaroutRecord" ? """WHERE NOT "IsDeleted" """ : "");
        Task<int> CountAsync() => app.ScalarAsync<int>(count);

        await app.PublishAsync($"RenneVik.HardCost.{entity}:Set", JsonDocument.Parse(set).RootElement);
        Assert.Equal(1, await AppFixture.EventuallyAsync(CountAsync, n => n == 1));

        await app.PublishAsync($"RenneVik.HardCost.{entity}:Sync",
            new { Id = 77, TableName = entity, ResultEventId = AppFixture.ResultTopic, Data = JsonDocument.Parse(sync).RootElement });
        // The Sync reply arrives on the result topic and is picked up by MessageProbe; its Id and
        // TableName must echo the request.
        var result = await AppFixture.EventuallyAsync(() => Task.FromResult(MessageProbe.Received.OfType<SyncResult>().FirstOrDefault()), r => r is not null);
        Assert.Equal((77L, entity, SyncStatus.Success), (result!.Id, result.TableName, result.SyncStatus));
        // A count of 2 shows the Sync data was stored as a new row beside the Set row, and
        // BusinessId names that new row.
        Assert.Equal(2, await CountAsync());
        Assert.Equal(1, await app.ScalarAsync<int>($"""SELECT count(*) FROM "{entity}" WHERE "Id" = $1""", result.BusinessId));

        await app.PublishAsync($"RenneVik.HardCost.{entity}:Delete", new { Id = result.BusinessId });
        Assert.Equal(1, await AppFixture.EventuallyAsync(CountAsync, n => n == 1));
    }

    [Fact]
    public async Task A_material_stat_writes_the_month_row_adds_new_materials_and_warns_of_an_excess()
    {
        var versionId = await CreateReleasedAsync(app);
        const string topic = "RenneVik.HardCost.MonthStatOfMaterials:WriteMaterialStat";
        // Material 3002 is absent from TreeData, so this stat has to add it to the released
        // version.
        await app.PublishAsync(topic, new SyncMaterialRequest { ProjectId = 1, BMMId = SectionA, MaterialId = 3002, MaterialName = "钢管", Quantity = 4, StatDate = new DateTime(2026, 5, 20) });
        await app.PublishAsync(topic, new SyncMaterialRequest { ProjectId = 1, BMMId = SectionA, MaterialId = RebarA, Quantity = 12, StatDate = new DateTime(2026, 5, 21) });

        // RebarA has a tree quantity of 10, so the stat of 12 exceeds it and each of users 1 and 2
        // receives a warning naming that rebar.
        var sent = await AppFixture.EventuallyAsync(() => Task.FromResult(app.Notifications.ToList()), n => n.Count >= 2);
        Assert.Equal([1L, 2L], sent.Select(n => n.UserId).Order());
        Assert.All(sent, n => Assert.Equal("螺纹钢Φ12", n.Params["MaterialName"]));
        // Dates of 20 and 21 May are both stored as 2026-05-01, the first day of their month, with
        // one row per material.
        Assert.Equal("2026-05-01 4.00|2026-05-01 12.00", await app.ScalarAsync<string>(
            """SELECT string_agg(concat(to_char("StatDate", 'YYYY-MM-DD'), ' ', "Quantity"), '|' ORDER BY "Quantity") FROM "MonthStatOfMaterials" """));
        Assert.Equal("钢管", await app.ScalarAsync<string>("""SELECT "Name" FROM "BudgetTrees" WHERE "BVId" = $1 AND "ObjectId" = 3002""", versionId));
    }
}
