// Stand-in for Prism's event aggregator (Prism.Events, package Prism.Core), which is not served
// here: events are created once per type and hand each payload to the subscribers in process.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var ev))
                    _events[typeof(TEventType)] = ev = new TEventType();
                return (TEventType)ev;
            }
        }
    }

    public abstract class EventBase { }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _subscribers = new List<Action<TPayload>>();

        /// <summary>
        /// Subscribers are held by strong reference here and Subscribe returns nothing, unlike
        /// Prism, whose default Subscribe keeps only a weak reference to the action and returns a
        /// SubscriptionToken.
        /// </summary>
        public virtual void Subscribe(Action<TPayload> action)
        {
            lock (_subscribers) _subscribers.Add(action);
        }

        public virtual void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (_subscribers) _subscribers.Remove(subscriber);
        }

        public virtual void Publish(TPayload payload)
        {
            Action<TPayload>[] current;
            lock (_subscribers) current = _subscribers.ToArray();
            foreach (var subscriber in current) subscriber(payload);
        }
    }
}
