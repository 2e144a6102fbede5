/*
 * In-memory message bus. It keeps a handler list per message name under one lock, and Publish
 * awaits the subscribers one after another, in subscription order.
 */
using ObroZa.Client.Core.Services.Contracts;

namespace ObroZa.Client.Core.Services;

public class PubSubService : IPubSubService
{
    private readonly Dictionary<string, List<Func<object?, Task>>> handlers = new();

    public Action Subscribe(string message, Func<object?, Task> handler)
    {
        lock (handlers)
        {
            if (!handlers.TryGetValue(message, out var list))
                handlers[message] = list = [];
            list.Add(handler);
        }
        // Each returned action removes one entry, so a handler subscribed twice needs both
        // actions.
        return () => { lock (handlers) handlers[message].Remove(handler); };
    }

    public async Task Publish(string message, object? payload = null)
    {
        List<Func<object?, Task>> subscribed;
        lock (handlers)
            subscribed = handlers.TryGetValue(message, out var list) ? [.. list] : [];
        foreach (var handler in subscribed)
            await handler(payload);
    }
}
