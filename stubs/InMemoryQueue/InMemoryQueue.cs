// Stand-in for a CAP message broker (no broker is served): one queue per consumer group, in this process's memory.
using System.Threading.Channels;
using DotNetCore.CAP.Messages;

namespace DotNetCore.CAP.InMemoryQueue;

/// <summary>
/// 内存消息代理：每个消费组一个队列，按消息名投递给订阅了它的组；
/// 尚无组订阅的消息先留着，交给第一个订阅它的组（消费者在 CAP 启动后异步订阅）
/// </summary>
internal sealed class InMemoryQueue
{
    private readonly Dictionary<string, (HashSet<string> Topics, Channel<TransportMessage> Queue)> _groups = new();
    private readonly List<TransportMessage> _unrouted = [];

    public void Subscribe(string group, IEnumerable<string> topics)
    {
        lock (_groups)
        {
            var subscribed = Group(group).Topics;
            subscribed.UnionWith(topics);
            foreach (var message in _unrouted.Where(x => subscribed.Contains(x.GetName())).ToList())
            {
                _unrouted.Remove(message);
                Send(message);
            }
        }
    }

    public ChannelReader<TransportMessage> Reader(string group)
    {
        lock (_groups)
        {
            return Group(group).Queue.Reader;
        }
    }

    public void Send(TransportMessage message)
    {
        lock (_groups)
        {
            var groups = _groups.Where(x => x.Value.Topics.Contains(message.GetName())).ToList();
            if (groups.Count == 0) _unrouted.Add(message);

            foreach (var (group, entry) in groups)
            {
                var headers = new Dictionary<string, string?>(message.Headers) { [Headers.Group] = group };
                entry.Queue.Writer.TryWrite(new TransportMessage(headers, message.Body));
            }
        }
    }

    private (HashSet<string> Topics, Channel<TransportMessage> Queue) Group(string group)
    {
        if (!_groups.TryGetValue(group, out var entry))
        {
            _groups[group] = entry = ([], Channel.CreateUnbounded<TransportMessage>());
        }

        return entry;
    }
}
