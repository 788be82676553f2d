// Stand-in for Caliburn.Micro (not served on this NuGet): only the members EcoUpdater calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Caliburn.Micro
{
    /// <summary>
    /// Marker for a subscriber.
    /// </summary>
    public interface IHandle
    {
    }

    public interface IHandle<TMessage> : IHandle
    {
        void Handle(TMessage message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);

        void Unsubscribe(object subscriber);

        void Publish(object message, Action<Action> marshal);
    }

    /// <summary>
    /// Holds subscribers by weak reference, each once. Publish delivers over a snapshot taken
    /// under the lock, so other threads may subscribe and unsubscribe meanwhile. A message reaches
    /// every IHandle&lt;T&gt; of a subscriber whose T the message's runtime type is assignable to.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly List<WeakReference> _subscribers = new List<WeakReference>();

        public void Subscribe(object subscriber)
        {
            if (subscriber == null)
                throw new ArgumentNullException(nameof(subscriber));

            lock (_subscribers)
            {
                _subscribers.RemoveAll(w => !w.IsAlive);
                if (_subscribers.Any(w => ReferenceEquals(w.Target, subscriber)))
                    return;

                _subscribers.Add(new WeakReference(subscriber));
            }
        }

        public void Unsubscribe(object subscriber)
        {
            if (subscriber == null)
                throw new ArgumentNullException(nameof(subscriber));

            lock (_subscribers)
            {
                _subscribers.RemoveAll(w => !w.IsAlive || ReferenceEquals(w.Target, subscriber));
            }
        }

        public void Publish(object message, Action<Action> marshal)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            if (marshal == null)
                throw new ArgumentNullException(nameof(marshal));

            WeakReference[] snapshot;
            lock (_subscribers)
            {
                snapshot = _subscribers.ToArray();
            }

            // Caliburn.Micro drops subscribers that it finds collected during a publish; here,
            // dead references stay in the list until the next Subscribe or Unsubscribe.
            marshal(() =>
            {
                var messageType = message.GetType();
                foreach (var reference in snapshot)
                {
                    var subscriber = reference.Target;
                    if (subscriber != null)
                        Deliver(subscriber, messageType, message);
                }
            });
        }

        private static void Deliver(object subscriber, Type messageType, object message)
        {
            foreach (var handleType in subscriber.GetType().GetInterfaces())
            {
                if (!handleType.IsGenericType || handleType.GetGenericTypeDefinition() != typeof(IHandle<>))
                    continue;
                if (!handleType.GetGenericArguments()[0].IsAssignableFrom(messageType))
                    continue;

                // Caliburn.Micro lets a handler's exception surface wrapped in
                // TargetInvocationException; this stub rethrows the inner exception with its
                // original stack.
                try
                {
                    handleType.GetMethod("Handle").Invoke(subscriber, new[] { message });
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }
    }

    public static class EventAggregatorExtensions
    {
        public static void PublishOnUIThread(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.Publish(message, Execute.OnUIThread);
        }
    }
}
