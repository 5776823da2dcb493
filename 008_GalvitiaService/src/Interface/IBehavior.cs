/*
 * An observable stream that also exposes its current value for direct reading.
 */
using System;

namespace Galvitia.Service.Interface
{
    public interface IBehavior<T> : IObservable<T>
    {
        T Value { get; }
    }
}
