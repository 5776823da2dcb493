using System;
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using CoreLibraries.Common;
using GalbeLix.State;

namespace GalbeLix.Actor
{
    /// <summary>
    /// Shared context of the actors: hands out the registered actors (through the service locator) and keeps one
    /// event stream per value type and key, so the same stream is returned to everyone who registers it.
    /// </summary>
    public class MainActorContext
    {
        private static readonly Lazy<MainActorContext> _instance = new Lazy<MainActorContext>(() => new MainActorContext());

        private readonly ConcurrentDictionary<string, object> _eventStreams = new ConcurrentDictionary<string, object>();

        public static MainActorContext Instance => _instance.Value;

        /// <summary>
        /// The main actor's state, for the actors that follow it.
        /// </summary>
        public IObservable<MainState> ActorMainStateReference { get; set; }

        /// <summary>
        /// The actor registered for the interface in <see cref="ServiceLocator.Default"/>; null when none is.
        /// </summary>
        public T GetActor<T>()
        {
            return ServiceLocator.Default.Resolve<T>();
        }

        /// <summary>
        /// The event stream for the value type and key; without a key the type alone names it.
        /// </summary>
        public ISubject<T> RegisterEventStream<T>(string key = null)
        {
            return (ISubject<T>)_eventStreams.GetOrAdd($"{typeof(T).FullName}:{key}", _ => new Subject<T>());
        }

        public IObservable<T> RegisterEventStreamObservable<T>(string key)
        {
            return RegisterEventStream<T>(key);
        }
    }
}
