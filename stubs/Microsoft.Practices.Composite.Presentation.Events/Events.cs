// Stand-in for Prism 2's composite events (Microsoft.Practices.Composite.Presentation.Events), which no package registry serves: only the members this project calls.

namespace Microsoft.Practices.Composite.Presentation.Events
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// The thread on which a subscriber is called when an event is published.
    /// </summary>
    public enum ThreadOption
    {
        /// <summary>
        /// Called synchronously on the publishing thread.
        /// </summary>
        PublisherThread,

        /// <summary>
        /// Posted to the synchronization context that was current when the subscriber subscribed.
        /// </summary>
        UIThread,

        /// <summary>
        /// Queued to the thread pool.
        /// </summary>
        BackgroundThread
    }

    /// <summary>
    /// An event carrying a payload of type <typeparamref name="TPayload"/> to its subscribers.
    /// </summary>
    /// <typeparam name="TPayload">The type of the payload.</typeparam>
    public class CompositePresentationEvent<TPayload>
    {
        private readonly object _sync = new object();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        /// <summary>
        /// Subscribes an action, called on the publisher thread and held by a weak reference.
        /// </summary>
        /// <param name="action">The action to call on publish.</param>
        public void Subscribe(Action<TPayload> action)
        {
            Subscribe(action, ThreadOption.PublisherThread, false);
        }

        /// <summary>
        /// Subscribes an action on the given thread, held strongly or by a weak reference.
        /// </summary>
        /// <param name="action">The action to call on publish.</param>
        /// <param name="threadOption">The thread on which to call the action.</param>
        /// <param name="keepSubscriberReferenceAlive">True to hold the action strongly; false to hold its target weakly.</param>
        public void Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            SynchronizationContext context = threadOption == ThreadOption.UIThread ? SynchronizationContext.Current : null;
            Subscription subscription = new Subscription(action, threadOption, keepSubscriberReferenceAlive, context);
            lock (_sync)
            {
                _subscriptions.Add(subscription);
            }
        }

        /// <summary>
        /// Publishes the payload to every live subscriber, dropping those whose target has been collected.
        /// </summary>
        /// <param name="payload">The payload to pass to the subscribers.</param>
        public void Publish(TPayload payload)
        {
            List<KeyValuePair<Subscription, Action<TPayload>>> live = new List<KeyValuePair<Subscription, Action<TPayload>>>();
            lock (_sync)
            {
                for (int i = 0; i < _subscriptions.Count; i++)
                {
                    Action<TPayload> action = _subscriptions[i].GetAction();
                    if (action == null)
                    {
                        _subscriptions.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        live.Add(new KeyValuePair<Subscription, Action<TPayload>>(_subscriptions[i], action));
                    }
                }
            }

            foreach (KeyValuePair<Subscription, Action<TPayload>> entry in live)
            {
                entry.Key.Invoke(entry.Value, payload);
            }
        }

        private sealed class Subscription
        {
            private readonly Action<TPayload> _strongAction;
            private readonly WeakReference _weakTarget;
            private readonly MethodInfo _method;
            private readonly ThreadOption _threadOption;
            private readonly SynchronizationContext _context;

            public Subscription(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, SynchronizationContext context)
            {
                _threadOption = threadOption;
                _context = context;
                if (keepSubscriberReferenceAlive)
                {
                    _strongAction = action;
                }
                else
                {
                    _method = action.Method;
                    if (action.Target != null)
                    {
                        _weakTarget = new WeakReference(action.Target);
                    }
                }
            }

            public Action<TPayload> GetAction()
            {
                if (_strongAction != null)
                {
                    return _strongAction;
                }

                if (_weakTarget == null)
                {
                    return (Action<TPayload>)Delegate.CreateDelegate(typeof(Action<TPayload>), _method);
                }

                object target = _weakTarget.Target;
                if (target == null)
                {
                    return null;
                }

                return (Action<TPayload>)Delegate.CreateDelegate(typeof(Action<TPayload>), target, _method);
            }

            public void Invoke(Action<TPayload> action, TPayload payload)
            {
                switch (_threadOption)
                {
                    case ThreadOption.BackgroundThread:
                        ThreadPool.QueueUserWorkItem(state => action(payload));
                        break;
                    case ThreadOption.UIThread:
                        if (_context != null)
                        {
                            _context.Post(state => action(payload), null);
                        }
                        else
                        {
                            action(payload);
                        }

                        break;
                    default:
                        action(payload);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Hands out one instance of each event type per aggregator.
    /// </summary>
    public class EventAggregator
    {
        private readonly object _sync = new object();
        private readonly Dictionary<Type, object> _events = new Dictionary<Type, object>();

        /// <summary>
        /// Gets this aggregator's single instance of the event type, creating it on first use.
        /// </summary>
        /// <typeparam name="TEventType">The event type.</typeparam>
        /// <returns>The event instance.</returns>
        public TEventType GetEvent<TEventType>() where TEventType : class, new()
        {
            lock (_sync)
            {
                object existing;
                if (!_events.TryGetValue(typeof(TEventType), out existing))
                {
                    existing = new TEventType();
                    _events.Add(typeof(TEventType), existing);
                }

                return (TEventType)existing;
            }
        }
    }
}
