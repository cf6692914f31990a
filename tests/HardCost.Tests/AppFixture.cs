/*
 * Runs the program in memory against a PostgreSQL database it drops and recreates at start, so one
 * host and one database serve every test class in the "app" collection. Tests drive the program
 * over HTTP through SendAsync and CallAsync, and read or change rows directly with ExecuteAsync
 * and ScalarAsync on separate connections. What the program sends outward is kept in two queues:
 * the notification client's Sent queue and the static MessageProbe.Received, which CAP fills on
 * delivery. AppTests calls ResetAsync before every test, so each test starts with empty tables and
 * queues while the host stays up. EventuallyAsync polls for effects that arrive later, such as
 * published messages.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using DotNetCore.CAP;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using RenneVik.CAP;
using RenneVik.HardCost.Request;
using RenneVik.Message.Abstraction;

namespace HardCost.Tests;

/// <summary>The program on a database of its own, its HTTP client and the messages it publishes.</summary>
public sealed class AppFixture : IAsyncLifetime
{
    /// <summary>
    /// Topic that MessageProbe.OnSyncResult subscribes to, kept as a constant so the attribute
    /// argument and any publisher use the same name.
    /// </summary>
    public const string ResultTopic = "HardCost.Tests.SyncResult";
    private const string ConnectionString = "Host=localhost;Port=5432;Database=hardcost_test;Username=hardcost;Password=hardcost";
    /// <summary>
    /// Web defaults mean camelCase names on write and case-insensitive matching on read, which is
    /// why tests send anonymous objects and read properties such as "parentId" and "id".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The connection goes to the "postgres" database instead, because a database can't be
        // dropped by a session connected to it.
        await using (var server = new NpgsqlConnection(ConnectionString.Replace("hardcost_test", "postgres")))
        {
            await server.OpenAsync();
            // FORCE ends other sessions on hardcost_test, so one left open by an earlier run
            // doesn't block the drop.
            await new NpgsqlCommand("DROP DATABASE IF EXISTS hardcost_test WITH (FORCE)", server).ExecuteNonQueryAsync();
            await new NpgsqlCommand("CREATE DATABASE hardcost_test", server).ExecuteNonQueryAsync();
        }
        // The double underscore maps to the configuration key ConnectionStrings:HardCost; it must
        // be set before the factory builds the host, which happens on the first use of the factory
        // below.
        Environment.SetEnvironmentVariable("ConnectionStrings__HardCost", ConnectionString);
        // MessageProbe is registered in the container so CAP can resolve it as a subscriber; since
        // its queue is static, every instance CAP creates writes to the same Received.
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddTransient<MessageProbe>()));
        Client = Factory.CreateClient();
        // Every request defaults to project 1; SendAsync puts its own X-Project-Id on the request
        // when given one, and the tests for projects 7 and 2 expect that value to be the one the
        // program uses.
        Client.DefaultRequestHeaders.Add("X-Project-Id", "1");
    }

    /// <summary>
    /// Only the host is stopped; the database stays until the next InitializeAsync drops it.
    /// </summary>
    public async Task DisposeAsync() => await Factory.DisposeAsync();

    /// <summary>Empties the tables, the kept notifications and the received messages.</summary>
    public async Task ResetAsync()
    {
        // One TRUNCATE empties all six tables; a table that tests write to but that isn't listed
        // here keeps its rows into the next test. The space before the closing quotes keeps the
        // last name's quote from running into the raw-string delimiter.
        await ExecuteAsync("""TRUNCATE "BudgetMainMapping", "BudgetTrees", "BudgetVersion", "CustomManifest", "MonthStatOfMaterials", "RebarLaroutRecord" """);
        Notifications.Clear();
        MessageProbe.Received.Clear();
    }

    /// <summary>
    /// The cast throws if the program registers some other INotificationClient; the queue is read
    /// from the registered instance each time the property is used.
    /// </summary>
    public ConcurrentQueue<SendTypeNotificationRequest> Notifications =>
        ((NotificationClient)Factory.Services.GetRequiredService<INotificationClient>()).Sent;

    /// <summary>
    /// The path is relative to /api/hardcost/; a projectId adds a per-request X-Project-Id header
    /// in place of the client's default of 1.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null, long? projectId = null)
    {
        var request = new HttpRequestMessage(method, "/api/hardcost/" + path);
        if (projectId is not null) request.Headers.Add("X-Project-Id", projectId.ToString());
        // Serializing by the runtime type keeps every property of an anonymous object; with the
        // declared type object the body would not carry its properties.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return await Client.SendAsync(request);
    }

    public async Task<T> CallAsync<T>(HttpMethod method, string path, object? body = null)
    {
        var response = await SendAsync(method, path, body);
        var text = await response.Content.ReadAsStringAsync();
        // On failure the message carries method, path, status code and response text, so a 400
        // shows the program's error body.
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        // An empty body, as a 204 gives, yields default(T): false for bool, 0 for numbers, null
        // for references.
        return text.Length == 0 ? default! : JsonSerializer.Deserialize<T>(text, Json)!;
    }

    public Task<T> PostAsync<T>(string path, object body) => CallAsync<T>(HttpMethod.Post, path, body);

    public Task<T> GetAsync<T>(string path) => CallAsync<T>(HttpMethod.Get, path);

    public async Task<int> ExecuteAsync(string sql, params object[] values)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        var command = new NpgsqlCommand(sql, connection);
        // The parameters have no names, so Npgsql binds them in order to $1, $2 and so on in the
        // SQL.
        foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        return await command.ExecuteNonQueryAsync();
    }

    public async Task<T> ScalarAsync<T>(string sql, params object[] values)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        // Convert.ChangeType bridges database types to T: count(*) comes back as a long and
        // becomes an int when T is int, and a text result stays a string.
        return (T)Convert.ChangeType((await command.ExecuteScalarAsync())!, typeof(T));
    }

    /// <summary>
    /// Publishes through the program's own CAP publisher, so the message takes the same transport
    /// the program is configured with.
    /// </summary>
    public Task PublishAsync<T>(string topic, T message) => Factory.Services.GetRequiredService<ICapPublisher>().PublishAsync(topic, message);

    /// <summary>Waits until the probe holds, for up to 20 seconds.</summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> probe, Func<T, bool> done)
    {
        var value = await probe();
        // One first probe, then up to 100 more at 200 ms intervals, so about 20 seconds plus probe
        // time; the last value is returned even when done still fails, and the caller must assert
        // on it.
        for (var i = 0; i < 100 && !done(value); i++)
        {
            await Task.Delay(200);
            value = await probe();
        }
        return value;
    }
}

/// <summary>Receives the messages that the program publishes for others.</summary>
public sealed class MessageProbe : ICapSubscribe
{
    /// <summary>
    /// Static so that messages handled by separate probe instances land in one queue that tests and
    /// ResetAsync can reach.
    /// </summary>
    public static ConcurrentQueue<object> Received { get; } = new();

    [CapSubscribe(AppFixture.ResultTopic)]
    public void OnSyncResult(SyncResult result) => Received.Enqueue(result);

    /// <summary>
    /// Requests on this topic carry section use counts per project; the version release test waits
    /// for them here.
    /// </summary>
    [CapSubscribe("PushDepartmentUseNum")]
    public void OnDepartmentUseNum(DepartmentUseNumRequest request) => Received.Enqueue(request);
}

/// <summary>A test of the program, started on empty tables.</summary>
public abstract class AppTests(AppFixture fixture) : IAsyncLifetime
{
    protected readonly AppFixture app = fixture;

    /// <summary>
    /// Runs before each test so it sees no rows or messages left by the test before it.
    /// </summary>
    public Task InitializeAsync() => app.ResetAsync();
    public Task DisposeAsync() => Task.CompletedTask;
}

/// <summary>
/// Classes marked [Collection("app")] share one AppFixture, and xUnit does not run tests of one
/// collection in parallel, which they need because they share one database and static queues.
/// </summary>
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
