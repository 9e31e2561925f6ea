namespace FennoRa;

/// <summary>An event on the bus: its type and payload.</summary>
public readonly record struct BoothEvent(EventType Type, string Payload = "");

/// <summary>
/// Internal simple publish/subscribe.
/// Handlers run on the publisher's thread, in subscription order, and an exception stops delivery
/// to the rest.
/// </summary>
public sealed class EventBus
{
    readonly List<(EventType Type, Action<BoothEvent> Handler)> subs = new();

    public void Subscribe(EventType type, Action<BoothEvent> handler) => subs.Add((type, handler));

    public void Publish(EventType type, string payload = "")
    {
        var evt = new BoothEvent(type, payload);
        // Handlers run over a snapshot, so one that subscribes while an event is being delivered
        // first hears the next publish of that type.
        foreach (var (t, handler) in subs.ToArray())
            if (t == type) handler(evt);
    }
}
