using Microsoft.Extensions.DependencyInjection;

namespace RenneVik.CAP;

/// <summary>A CAP subscriber whose calls run on TService, resolved in a scope of their own.</summary>
public abstract class BaseCapSubscribe<TService>(IServiceScopeFactory scopeFactory) : ICapSubscribe where TService : notnull
{
    protected async Task ExecuteAsync(Func<TService, Task> call)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        App.ScopedServices = scope.ServiceProvider;
        await call(scope.ServiceProvider.GetRequiredService<TService>());
    }
}

/// <summary>Publishes messages through CAP.</summary>
public static class MessageCenter
{
    public static Task PublishAsync<T>(string name, T data, CancellationToken cancellationToken = default) =>
        App.GetRequiredService<ICapPublisher>().PublishAsync(name, data, (string?)null, cancellationToken);

    public static Task PublishSyncResultAsync(string resultEventId, SyncResult result, CancellationToken cancellationToken = default) =>
        PublishAsync(resultEventId, result, cancellationToken);
}

/// <summary>A row sent by another service: Data to add or update, or BusinessId to delete.</summary>
public class SyncRequest<T>
{
    /// <summary>The sender's id of the row.</summary>
    public long Id { get; set; }
    public string? TableName { get; set; }
    /// <summary>This service's id of the row.</summary>
    public long BusinessId { get; set; }
    public bool IsDeleted { get; set; }
    public T? Data { get; set; }
    /// <summary>The topic the result is published on.</summary>
    public string? ResultEventId { get; set; }
}

public class SyncResult
{
    public string? TableName { get; set; }
    public long Id { get; set; }
    public long BusinessId { get; set; }
    public SyncStatus SyncStatus { get; set; }

    public static SyncResult Success(string? tableName, long id, long businessId) =>
        new() { TableName = tableName, Id = id, BusinessId = businessId, SyncStatus = SyncStatus.Success };

    public static SyncResult Fail(string? tableName, long id, long businessId) =>
        new() { TableName = tableName, Id = id, BusinessId = businessId, SyncStatus = SyncStatus.Fail };
}
