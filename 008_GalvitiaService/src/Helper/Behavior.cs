/*
 * Turns an IObservable into an IBehavior that always has a current value: a BehaviorSubject seeded
 * with the default subscribes to the source, so Value is the latest item (or the default before
 * any arrives). New subscribers get that value at once and then later items. Dispose detaches from
 * the source first and then disposes the subject.
 */
using Galvitia.Service.Interface;
using System;
using System.Reactive.Subjects;

namespace Galvitia.Service.Helper
{
    public static class Behavior
    {
        public static IBehavior<T> ToBehavior<T>(this IObservable<T> source, T defaultValue)
        {
            return new Behavior<T>(source, defaultValue);
        }
    }

    class Behavior<T> : IBehavior<T>
    {
        BehaviorSubject<T> _behaviorSubject;
        IDisposable _subscription;

        public T Value { get { return _behaviorSubject.Value; } }

        public Behavior(IObservable<T> source, T defaultValue)
        {
            _behaviorSubject = new BehaviorSubject<T>(defaultValue);
            _subscription = source.Subscribe(_behaviorSubject);
        }

        public void Dispose()
        {
            _subscription.Dispose();
            _behaviorSubject.Dispose();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return _behaviorSubject.Subscribe(observer);
        }
    }
}
