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
            if (!_events.TryGetValue(typeof(TEventType), out var e))
            {
                e = new TEventType();
                _events[typeof(TEventType)] = e;
            }
            return (TEventType)e;
        }
    }

    public abstract class EventBase
    {
    }

    public class PubSubEvent : EventBase
    {
        private readonly List<Action> _subscribers = new();

        /// <summary>
        /// No SubscriptionToken is returned and there is no Unsubscribe, unlike Prism, whose
        /// Subscribe returns a token for unsubscribing.
        /// </summary>
        public void Subscribe(Action action)
        {
            _subscribers.Add(action);
        }

        public void Publish()
        {
            foreach (var s in _subscribers)
            {
                s();
            }
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _subscribers = new();

        public void Subscribe(Action<TPayload> action)
        {
            _subscribers.Add(action);
        }

        /// <summary>
        /// A subscriber that subscribes during Publish changes the list being enumerated and throws
        /// InvalidOperationException here, unlike Prism, which publishes to a copy of its
        /// subscriptions.
        /// </summary>
        public void Publish(TPayload payload)
        {
            foreach (var s in _subscribers)
            {
                s(payload);
            }
        }
    }
}
