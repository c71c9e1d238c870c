// Stand-in for a CAP transport (no CAP transport package is served): sender, consumer client and their registration.
using DotNetCore.CAP;
using DotNetCore.CAP.InMemoryQueue;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// 事件总线中使用内存消息队列
/// </summary>
public static class InMemoryQueueCapOptionsExtensions
{
    public static CapOptions UseInMemoryMessageQueue(this CapOptions options)
    {
        options.RegisterExtension(new InMemoryQueueCapOptionsExtension());
        return options;
    }
}

internal sealed class InMemoryQueueCapOptionsExtension : ICapOptionsExtension
{
    public void AddServices(IServiceCollection services)
    {
        services.AddSingleton(new CapMessageQueueMakerService("InMemoryQueue"));
        services.AddSingleton<InMemoryQueue>();
        services.AddSingleton<ITransport, InMemoryTransport>();
        services.AddSingleton<IConsumerClientFactory, InMemoryConsumerClientFactory>();
    }
}

internal sealed class InMemoryTransport(InMemoryQueue queue) : ITransport
{
    public BrokerAddress BrokerAddress { get; } = new("InMemory", string.Empty);

    public Task<OperateResult> SendAsync(TransportMessage message)
    {
        queue.Send(message);
        return Task.FromResult(OperateResult.Success);
    }
}

internal sealed class InMemoryConsumerClientFactory(InMemoryQueue queue) : IConsumerClientFactory
{
    public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent)
    {
        return Task.FromResult<IConsumerClient>(new InMemoryConsumerClient(queue, groupName));
    }
}

internal sealed class InMemoryConsumerClient(InMemoryQueue queue, string groupName) : IConsumerClient
{
    public BrokerAddress BrokerAddress { get; } = new("InMemory", string.Empty);

    public Func<TransportMessage, object?, Task>? OnMessageCallback { get; set; }

    public Action<LogMessageEventArgs>? OnLogCallback { get; set; }

    public Task<ICollection<string>> FetchTopicsAsync(IEnumerable<string> topicNames)
    {
        return Task.FromResult<ICollection<string>>(topicNames.ToList());
    }

    public Task SubscribeAsync(IEnumerable<string> topics)
    {
        queue.Subscribe(groupName, topics);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The timeout argument is ignored; the loop runs until cancellation.
    /// </summary>
    public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        await foreach (var message in queue.Reader(groupName).ReadAllAsync(cancellationToken))
        {
            await OnMessageCallback!(message, null);
        }
    }

    /// <summary>
    /// Commit and reject do nothing here, so no message is acknowledged or handed back for
    /// redelivery, unlike broker-backed CAP transports.
    /// </summary>
    public Task CommitAsync(object? sender) => Task.CompletedTask;

    public Task RejectAsync(object? sender) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
