// Stand-in for a CAP message broker (every CAP transport needs an outside server): an in-memory
// queue plugged into DotNetCore.CAP, so that a message published in the program reaches each
// consumer group subscribed to its topic. A message sent before any group subscribed its topic
// waits for the first one that does; of those, the latest thousand are kept.
using System.Threading.Channels;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DotNetCore.CAP;

public static class InMemoryQueueCapOptionsExtensions
{
    public static CapOptions UseInMemoryQueue(this CapOptions options)
    {
        options.RegisterExtension(new InMemoryQueueOptionsExtension());
        return options;
    }
}

internal sealed class InMemoryQueueOptionsExtension : ICapOptionsExtension
{
    public void AddServices(IServiceCollection services)
    {
        services.AddSingleton(new CapMessageQueueMakerService("InMemory"));
        services.AddSingleton<InMemoryQueue>();
        services.AddSingleton<ITransport>(p => p.GetRequiredService<InMemoryQueue>());
        services.AddSingleton<IConsumerClientFactory>(p => p.GetRequiredService<InMemoryQueue>());
    }
}

internal sealed class InMemoryQueue : ITransport, IConsumerClientFactory
{
    private readonly object _gate = new();
    private readonly List<InMemoryConsumerClient> _consumers = [];
    private readonly List<TransportMessage> _waiting = [];

    public BrokerAddress BrokerAddress => new("InMemory", "localhost");

    public Task<OperateResult> SendAsync(TransportMessage message)
    {
        lock (_gate)
        {
            var groups = _consumers.Where(c => c.Topics.Contains(message.GetName())).GroupBy(c => c.Group).ToList();
            if (groups.Count == 0) _waiting.Add(message);
            if (_waiting.Count > 1000) _waiting.RemoveAt(0);
            foreach (var group in groups) group.First().Deliver(message);
        }
        return Task.FromResult(OperateResult.Success);
    }

    public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent) =>
        Task.FromResult<IConsumerClient>(new InMemoryConsumerClient(this, groupName));

    internal void Subscribe(InMemoryConsumerClient consumer, IEnumerable<string> topics)
    {
        lock (_gate)
        {
            consumer.Topics.UnionWith(topics);
            if (!_consumers.Contains(consumer)) _consumers.Add(consumer);
            foreach (var message in _waiting.Where(m => consumer.Topics.Contains(m.GetName())).ToList())
            {
                _waiting.Remove(message);
                consumer.Deliver(message);
            }
        }
    }

    internal void Unsubscribe(InMemoryConsumerClient consumer)
    {
        lock (_gate) _consumers.Remove(consumer);
    }
}

internal sealed class InMemoryConsumerClient(InMemoryQueue queue, string group) : IConsumerClient
{
    private readonly Channel<TransportMessage> _messages = Channel.CreateUnbounded<TransportMessage>();

    public string Group => group;
    public HashSet<string> Topics { get; } = [];
    public BrokerAddress BrokerAddress => queue.BrokerAddress;
    public Func<TransportMessage, object?, Task>? OnMessageCallback { get; set; }
    public Action<LogMessageEventArgs>? OnLogCallback { get; set; }

    public void Deliver(TransportMessage message)
    {
        var headers = new Dictionary<string, string?>(message.Headers) { [Headers.Group] = group };
        _messages.Writer.TryWrite(new TransportMessage(headers, message.Body));
    }

    public Task<ICollection<string>> FetchTopicsAsync(IEnumerable<string> topicNames) => Task.FromResult<ICollection<string>>([.. topicNames]);

    public Task SubscribeAsync(IEnumerable<string> topics)
    {
        queue.Subscribe(this, topics);
        return Task.CompletedTask;
    }

    public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var message in _messages.Reader.ReadAllAsync(cancellationToken))
                await OnMessageCallback!(message, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    public Task CommitAsync(object? sender) => Task.CompletedTask;

    /// <summary>
    /// Does nothing in this stub, like CommitAsync, so a rejected message is dropped. CAP's
    /// RabbitMQ transport instead rejects it back onto the broker queue to be delivered again.
    /// </summary>
    public Task RejectAsync(object? sender) => Task.CompletedTask;

    public ValueTask DisposeAsync()
    {
        queue.Unsubscribe(this);
        return ValueTask.CompletedTask;
    }
}
