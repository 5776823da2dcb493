using System;
using System.Reactive.Linq;
using GalbeLix.State;

namespace GalbeLix.ViewModel
{
    /// <summary>
    /// The main actor's state as streams of its parts. The source replays its current state on
    /// subscription, so every part stream yields a value synchronously.
    /// </summary>
    public class MainStateStream
    {
        private readonly IObservable<MainState> _stateStream;

        public MainStateStream(IObservable<MainState> stateStream)
        {
            _stateStream = stateStream;
        }

        /// <summary>
        /// The part the selector picks, each time it changes; a part not set yet (null, such as an
        /// event that has not happened) is skipped.
        /// </summary>
        public IObservable<T> Create<T>(Func<MainState, T> selector)
        {
            return _stateStream.Select(selector).Where(part => part != null).DistinctUntilChanged();
        }
    }
}
