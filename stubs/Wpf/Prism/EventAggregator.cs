// Stand-in for Prism.Events (Prism 8): IEventAggregator, EventAggregator, PubSubEvent and
// PubSubEvent<T>. Subscribers are held strongly and called on the publishing thread.
namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var e))
                {
                    e = new TEventType();
                    _events[typeof(TEventType)] = e;
                }
                return (TEventType)e;
            }
        }
    }

    public abstract class EventBase
    {
    }

    public class SubscriptionToken : IDisposable
    {
        private readonly Action _unsubscribe;

        public SubscriptionToken(Action unsubscribe)
        {
            _unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            _unsubscribe();
        }
    }

    public class PubSubEvent : EventBase
    {
        private readonly List<Action> _subscribers = new();

        public SubscriptionToken Subscribe(Action action)
        {
            lock (_subscribers)
            {
                _subscribers.Add(action);
            }
            return new SubscriptionToken(() => { lock (_subscribers) { _subscribers.Remove(action); } });
        }

        public void Publish()
        {
            Action[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (var s in subscribers)
            {
                s();
            }
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _subscribers = new();

        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            lock (_subscribers)
            {
                _subscribers.Add(action);
            }
            return new SubscriptionToken(() => { lock (_subscribers) { _subscribers.Remove(action); } });
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (var s in subscribers)
            {
                s(payload);
            }
        }
    }
}
