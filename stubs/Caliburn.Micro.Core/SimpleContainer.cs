// Stand-in for Caliburn.Micro (not served on this NuGet): only the members EcoUpdater calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Caliburn.Micro
{
    /// <summary>
    /// Registrations by service type and optional key. Implementations are built through their
    /// greediest public constructor, each parameter resolved from the container. An unregistered
    /// service resolves to null, as in Caliburn.Micro.
    /// </summary>
    public class SimpleContainer
    {
        private class Entry
        {
            public Type Service;
            public string Key;
            public Func<SimpleContainer, object> Create;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        public void RegisterInstance(Type service, string key, object implementation)
        {
            RegisterHandler(service, key, container => implementation);
        }

        public void RegisterPerRequest(Type service, string key, Type implementation)
        {
            RegisterHandler(service, key, container => container.BuildInstance(implementation));
        }

        public void RegisterSingleton(Type service, string key, Type implementation)
        {
            object instance = null;
            var gate = new object();
            RegisterHandler(service, key, container =>
            {
                lock (gate)
                {
                    return instance ?? (instance = container.BuildInstance(implementation));
                }
            });
        }

        public void RegisterHandler(Type service, string key, Func<SimpleContainer, object> handler)
        {
            lock (_entries)
            {
                _entries.Add(new Entry { Service = service, Key = key, Create = handler });
            }
        }

        public SimpleContainer Instance<TService>(TService instance)
        {
            RegisterInstance(typeof(TService), null, instance);
            return this;
        }

        public SimpleContainer Singleton<TImplementation>(string key = null)
        {
            RegisterSingleton(typeof(TImplementation), key, typeof(TImplementation));
            return this;
        }

        public SimpleContainer PerRequest<TImplementation>(string key = null)
        {
            RegisterPerRequest(typeof(TImplementation), key, typeof(TImplementation));
            return this;
        }

        public object GetInstance(Type service, string key)
        {
            Entry entry;
            lock (_entries)
            {
                // With several registrations for one service and key, this takes the first;
                // Caliburn.Micro refuses to pick one and throws.
                if (key == null)
                    entry = _entries.FirstOrDefault(e => e.Service == service && e.Key == null)
                        ?? _entries.FirstOrDefault(e => e.Service == service);
                else
                    entry = _entries.FirstOrDefault(e => e.Service == service && e.Key == key);
            }

            // A Func<T> or IEnumerable<T> service, which Caliburn.Micro builds from registrations
            // on the fly, resolves to null here unless it was registered itself.
            return entry?.Create(this);
        }

        private object BuildInstance(Type type)
        {
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault();
            if (constructor == null)
                throw new InvalidOperationException($"{type.FullName} has no public constructor.");

            var args = constructor.GetParameters()
                .Select(p => GetInstance(p.ParameterType, null))
                .ToArray();
            try
            {
                // Caliburn.Micro activates through Activator and raises its Activated event; this
                // stub raises none and rethrows the constructor's own exception unwrapped.
                return constructor.Invoke(args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
