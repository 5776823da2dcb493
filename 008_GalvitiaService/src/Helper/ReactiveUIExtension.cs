using Galvitia.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;

namespace Galvitia.Service.Helper
{
    /// <summary>
    /// Extension methods for conveniently converting Observable collections to View Models.
    /// </summary>
    public static class ReactiveUIExtension
    {
        /// <summary>
        /// Takes a collection of States, and an internal conversion delegate.
        /// Modifies an internal List of subjects to be 1-1 with the enumerable of View Models
        /// Uses an OnNext of on the internal subjects, when an value is different from the subject state.
        /// 
        /// This serves to singnal ReactiveCollections while avoiding excessive binding updates
        /// </summary>
        /// <typeparam name="TState"></typeparam>
        /// <typeparam name="TVM"></typeparam>
        /// <param name="stateEnumerableStream"></param>
        /// <param name="converter"></param>
        /// <returns></returns>
        public static IObservable<IEnumerable<TVM>> ToReactiveListOfVM<TState, TVM>(this IObservable<IEnumerable<TState>> stateEnumerableStream, Func<IObservable<TState>, TVM> converter)
            where TState : class
        {
            // One subject per list position, shared by all emissions. A view model bound to
            // position i keeps receiving updates for whatever state sits at that index.
            List<BehaviorSubject<TState>> observableListState = new List<BehaviorSubject<TState>>();

            // Late subscribers get the last converted list, or an empty array before the first
            // emission.
            var convertedResultSubject = new BehaviorSubject<IEnumerable<TVM>>(Array.Empty<TVM>());

            stateEnumerableStream.Subscribe(stateEnumerable =>
            {
                try
                {
                    if (observableListState.Count < stateEnumerable.Count())
                    {
                        // Adds new subjects, seeded with null, until there is one per incoming
                        // state.
                        for (int j = observableListState.Count, i = 0; i < stateEnumerable.Count() - j; i++)
                            observableListState.Add(new BehaviorSubject<TState>(null));
                    }
                    for (int i = 0; i < stateEnumerable.Count(); i++)
                    {
                        // Reference comparison, so an equal but newly created state object still
                        // triggers OnNext.
                        if (observableListState[i].Value != stateEnumerable.ElementAt(i))
                            observableListState[i].OnNext(stateEnumerable.ElementAt(i));
                    }
                    if (observableListState.Count > stateEnumerable.Count())
                    {
                        // Surplus subjects are dropped from the list without being completed.
                        observableListState.RemoveRange(stateEnumerable.Count(), observableListState.Count - stateEnumerable.Count());
                    }
                    // The converter runs again for every subject on each emission, so fresh view
                    // models are produced each time while sharing the same subjects.
                    var convertedList = observableListState.ToList().Select(c => converter.Invoke(c)).ToList();

                    convertedResultSubject.OnNext(convertedList);
                }
                catch (Exception ex)
                {
                    Logger.Fatal(ex, "Internal error on ReactiveUIExtension - ToReactiveListOfVM");
                }
            });

            return convertedResultSubject;
        }
    }
}
