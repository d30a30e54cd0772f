using System;
using System.Collections.Generic;
using Microsoft.Practices.Composite.Presentation.Events;

namespace CacheProvider
{
    /// <summary>
    /// Keeps the callbacks registered for a cached item and invokes them, each with its state
    /// and on the thread its <see cref="ThreadOption"/> names.
    /// </summary>
    public class CallbackManager
    {
        private readonly List<Action> _callbacks = new List<Action>();

        /// <summary>
        /// Registers a callback to be invoked with the state.
        /// </summary>
        public void RegisterCallback<T>(Action<T> callback, T callbackState, ThreadOption threadOption,
            bool keepSubscriberReferenceAlive)
        {
            // Each callback gets its own event, so a publish reaches only that subscriber, with
            // its own state. The thread option and reference policy are fixed at registration.
            var callbackEvent = new CompositePresentationEvent<T>();
            callbackEvent.Subscribe(callback, threadOption, keepSubscriberReferenceAlive);

            lock (_callbacks)
            {
                _callbacks.Add(() => callbackEvent.Publish(callbackState));
            }
        }

        /// <summary>
        /// Invokes every registered callback.
        /// </summary>
        public void InvokeCallbacks()
        {
            Action[] callbacks;
            lock (_callbacks)
            {
                // This is a snapshot, so callbacks run outside the lock and may register further
                // callbacks without blocking. The list is never cleared, so every call runs all
                // callbacks again.
                callbacks = _callbacks.ToArray();
            }

            foreach (Action callback in callbacks)
            {
                callback();
            }
        }
    }
}
