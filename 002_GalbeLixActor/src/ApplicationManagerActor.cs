/*
 * Keeps a list of launchable applications as an immutable ApplicationManagerState held in a
 * BehaviorSubject, so the current value can be read at once and each change is pushed to
 * subscribers. The resource service's refresh callback and non-null initial configuration replace
 * the list wholesale, and the command methods edit it. Each editing command copies the current
 * list, lets a lambda change the copy, renumbers OrderInList to match positions and publishes a
 * new state built with With. Launch commands read the list without publishing anything and pass
 * the stored path and parameter to the system resource service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using GalbeLix.Actor.Interface;
using GalbeLix.Service.Interface;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State.Enum;
using GalbeLix.State;
using GalbeLix.State.Mutable;
using GalbeLix.State.SubState;
using Galvitia.Core;

namespace GalbeLix.Actor
{
    public class ApplicationManagerActor : IApplicationManagerCommandHandler
    {
        /// <summary>
        /// Shared starting value for the subject and the default passed to ToBehavior; it holds an
        /// empty application list.
        /// </summary>
        public static ApplicationManagerState DefaultApplicationManagerValue = new ApplicationManagerState(
            applications: Enumerable.Empty<ApplicationState>()
        );

        public IBehavior<ApplicationManagerState> ApplicationManagerStream => _applicationManagerStream.ToBehavior(
            defaultValue: DefaultApplicationManagerValue
        );

        private readonly ISystemResourceService _systemResourceService;

        /// <summary>
        /// Holds the latest state; commands read Value, build a changed copy and push it with
        /// OnNext, so the stored state is replaced rather than altered in place.
        /// </summary>
        private BehaviorSubject<ApplicationManagerState> _applicationManagerStream { get; } = new BehaviorSubject<ApplicationManagerState>(
            value: DefaultApplicationManagerValue
        );

        public ApplicationManagerActor(
            IBehavior<MainState> initialConfigurationStream,
            ISystemResourceService systemResourceService,
            IGalbeLixResourceService galbeLixResourceService
        )
        {
            _systemResourceService = systemResourceService;
            // The registered callback replaces the whole application list with what the service
            // delivers and keeps the other fields of the current state; the incoming items are
            // published as given, without renumbering.
            galbeLixResourceService.SetupRefreshApps(
               (IEnumerable<ApplicationState> apps) =>
               {
                   _applicationManagerStream.OnNext(
                       value: _applicationManagerStream.Value.With(
                           applications: apps
                       )
                   );
               }
            );

            // Initial configuration takes effect only when both the main state and its
            // application-manager part are non-null, and each such emission overwrites the current
            // list.
            initialConfigurationStream.Where(
                initialState => initialState != null && initialState.ApplicationManagerState != null
            ).Subscribe(
                initialState =>
                {
                    var appState = _applicationManagerStream.Value;
                    _applicationManagerStream.OnNext(
                        value: appState.With(
                            applications: initialState.ApplicationManagerState.Applications
                        )
                    );
                }
            );
        }

        public void AddApplication()
        {
            var appState = _applicationManagerStream.Value;
            // The new entry gets a fresh Guid, empty text fields and an OrderInList equal to the
            // current count, so with three applications it gets order 3, at the end of the list.
            _applicationManagerStream.OnNext(
                value: appState.With(
                    applications: appState.Applications.Append(
                        new ApplicationState(
                            id: Guid.NewGuid(),
                            orderInList: appState.Applications.Count(),
                            name: "",
                            path: "",
                            parameter: "",
                            iconValue: "",
                            appType: AppType.GalbeLix
                        )
                    )
                )
            );
        }

        public void RemoveApplication(Guid id)
        {
            HandleInList(
                id: id,
                modifier: (appFound, index, applications) =>
                {
                    // An unknown id gives index -1, which leaves the list unchanged; the helper
                    // then renumbers what remains, so removing order 1 from orders 0, 1, 2 turns
                    // the old 2 into 1.
                    if (index >= 0)
                    {
                        applications.RemoveAt(
                            index: index
                        );
                    }
                }
            );
        }

        public void LaunchBrowser(string meetingId)
        {
            // Starts chrome.exe with --incognito through the system resource service and leaves
            // the application list untouched.
            _systemResourceService.LaunchSessionApplicationAsync(
                meetingId,
                "chrome.exe",
                "--incognito",
                "",
                false,
                true,
                ApplicationType.Default,
                false,
                true,
                false,
                false,
                AppType.GalbeLix
            );
        }

        public void LaunchApplication(string meetingId, Guid id)
        {
            try
            {
                // With reorder set to false, the helper skips both renumbering and publishing, so
                // this lookup never changes the state.
                HandleInList(
                    id: id,
                    modifier: (appFound, index, applications) =>
                    {
                        if (appFound != null)
                        {
                            _systemResourceService.LaunchSessionApplicationAsync(
                                meetingId,
                                appFound.Path,
                                appFound.Parameter,
                                "",
                                true,
                                true,
                                ApplicationType.Default,
                                false,
                                true,
                                false,
                                false,
                                appFound.Type
                            );
                        }
                    },
                    reorder: false
                );
            }
            catch (Exception e)
            {
                // Exceptions raised while looking up or starting the application are logged here
                // and do not reach the caller.
                Logger.Error(e, "LaunchApplication");
            }
        }

        public void EditApplication(ApplicationMutableState mutable)
        {
            // Wraps the single edit in a one-item sequence so that both entry points share one
            // update path.
            EditApplications(
                mutables: Enumerable.Empty<ApplicationMutableState>().Append(
                    element: mutable
                )
            );
        }

        public void EditApplications(IEnumerable<ApplicationMutableState> mutables)
        {
            HandleInList(
                modifier: (list) =>
                {
                    foreach (var mutable in mutables)
                    {
                        // Each edit is matched by Id, and only Name, Path and IconValue are copied
                        // over, so Parameter, type and order keep their values. An id that is not
                        // in the list gives index -1, on which the list indexer throws, and then
                        // nothing is published.
                        var appMatched = list.FirstOrDefault(
                            predicate: c => c.Id == mutable.Entity.Id
                        );
                        var appmatchedIndex = list.IndexOf(
                            appMatched
                        );

                        list[appmatchedIndex] = list[appmatchedIndex].With(
                            name: mutable.Entity.Name,
                            path: mutable.Entity.Path,
                            iconValue: mutable.Entity.IconValue
                        );
                    }
                }
            );
        }

        public void MoveApplicationUp(Guid id)
        {
            HandleInList(
                id: id,
                modifier: (appFound, index, applications) =>
                {
                    // Swaps the entry with the one before it; the first item (index 0) and an
                    // unknown id (-1) stay put. Moving C in A, B, C gives A, C, B, and renumbering
                    // then sets orders 0, 1, 2.
                    if (index > 0)
                    {
                        var temp = applications[index - 1];
                        applications[index - 1] = applications[index];
                        applications[index] = temp;
                    }
                }
            );
        }

        public void MoveApplicationDown(Guid id)
        {
            HandleInList(
                id: id,
                modifier: (appFound, index, applications) =>
                {
                    // Swaps the entry with the one after it, and the last item stays where it is;
                    // for example, moving A in A, B, C gives B, A, C.
                    if (index < applications.Count - 1)
                    {
                        var temp = applications[index + 1];
                        applications[index + 1] = applications[index];
                        applications[index] = temp;
                    }
                }
            );
        }

        /// <summary>
        /// Works on a copy of the current list so that the published state is not changed in place;
        /// after the modifier runs, positions are renumbered and a new state is emitted.
        /// </summary>
        private void HandleInList(Action<List<ApplicationState>> modifier)
        {
            var appState = _applicationManagerStream.Value;
            var applications = appState.Applications.ToList();

            modifier.Invoke(
                obj: applications
            );
            ReorderList(
                applications: applications
            );
            _applicationManagerStream.OnNext(
                value: appState.With(
                    applications: applications
                )
            );
        }

        private void HandleInList(Guid id, Action<ApplicationState, int, List<ApplicationState>> modifier, bool reorder = true)
        {
            var appState = _applicationManagerStream.Value;
            var applications = appState.Applications.ToList();
            // When no entry has the id, appFound is null and index is -1, and each modifier has to
            // cope with both.
            var appFound = applications.FirstOrDefault(
                predicate: c => c.Id == id
            );
            var index = applications.IndexOf(
                item: appFound
            );

            modifier.Invoke(
                arg1: appFound,
                arg2: index,
                arg3: applications
            );
            // Without reorder, changes made to the copy are thrown away, because nothing is
            // published.
            if (reorder)
            {
                ReorderList(
                    applications: applications
                );
                _applicationManagerStream.OnNext(
                    value: appState.With(
                        applications: applications
                    )
                );
            }
        }

        /// <summary>
        /// Sets OrderInList to each entry's index and replaces only the entries that differ, so
        /// orders 0, 2, 3 become 0, 1, 2. The list passed in is changed in place.
        /// </summary>
        public void ReorderList(List<ApplicationState> applications)
        {
            for (var i = 0; i < applications.Count; i++)
            {
                if (applications[i].OrderInList != i)
                {
                    applications[i] = applications[i].With(
                        orderInList: i
                    );
                }
            }
        }
    }
}
