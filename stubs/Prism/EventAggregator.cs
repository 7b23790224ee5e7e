// Stand-in for Prism's event aggregator (Microsoft.Practices.Composite.Events), which no package
// registry serves: events are looked up by type and publish to their subscribers in the
// publishing thread.
using System;
using System.Collections.Generic;

namespace Microsoft.Practices.Composite.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> mEvents = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (mEvents)
            {
                if (!mEvents.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType();
                    mEvents[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
    }

    public class SubscriptionToken
    {
    }
}

namespace Microsoft.Practices.Composite.Presentation.Events
{
    using Microsoft.Practices.Composite.Events;

    public class CompositePresentationEvent<TPayload> : EventBase
    {
        private readonly List<KeyValuePair<SubscriptionToken, Action<TPayload>>> mSubscribers =
            new List<KeyValuePair<SubscriptionToken, Action<TPayload>>>();

        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return Subscribe(action, false);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var token = new SubscriptionToken();
            lock (mSubscribers)
            {
                mSubscribers.Add(new KeyValuePair<SubscriptionToken, Action<TPayload>>(token, action));
            }
            return token;
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (mSubscribers)
            {
                mSubscribers.RemoveAll(s => s.Value == subscriber);
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] actions;
            lock (mSubscribers)
            {
                actions = mSubscribers.ConvertAll(s => s.Value).ToArray();
            }
            foreach (var action in actions)
            {
                action(payload);
            }
        }
    }
}
