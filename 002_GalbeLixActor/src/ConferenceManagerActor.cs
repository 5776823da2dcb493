/*
 * Tracks the conference system applications and which of them is selected, holding an immutable
 * ConferenceSystemState in a BehaviorSubject. Non-null initial configuration replaces the
 * application list. The selection commands rebuild every entry with a new Selected flag and
 * publish the result, while GetSelected and GetApplications only read the current value.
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
using Galvitia.State;
using Galvitia.State.Enum;
using GalbeLix.State;
using GalbeLix.State.Mutable;
using GalbeLix.State.SubState;

namespace GalbeLix.Actor
{
    public class ConferenceManagerActor : IConferenceManagerCommandHandler
    {
        /// <summary>
        /// Empty starting state, shared by the subject and the ToBehavior default.
        /// </summary>
        public static ConferenceSystemState DefaultManagerValue = new ConferenceSystemState(
           applications: Enumerable.Empty<ConferenceApplicationState>()
        );

        public IBehavior<ConferenceSystemState> ManagerStream => _conferenceManagerStream.ToBehavior(
            defaultValue: DefaultManagerValue
        );

        private BehaviorSubject<ConferenceSystemState> _conferenceManagerStream { get; } = new BehaviorSubject<ConferenceSystemState>(
            value: DefaultManagerValue
        );

        public ConferenceManagerActor(
            IBehavior<MainState> initialConfigurationStream
        )
        {
            // Emissions where the main state or its conference part is null are ignored; any other
            // emission overwrites the application list.
            initialConfigurationStream.Where(
                initialState => initialState != null && initialState.ConferenceSystemState != null
            ).Subscribe(
                initialState =>
                {
                    var appState = _conferenceManagerStream.Value;
                    _conferenceManagerStream.OnNext(
                        value: appState.With(
                            applications: initialState.ConferenceSystemState.Applications
                        )
                    );
                }
            );
        }

        public void SetSelected(ConferenceSystemType type)
        {
            // Each application whose Type equals the argument becomes selected and all others are
            // cleared, so several entries of one type would all be selected. A type that no entry
            // has clears every flag.
            var apps = _conferenceManagerStream.Value.Applications.Select(
                a => a.With(
                    selected: a.Type == type
                )
            ).ToList();
            _conferenceManagerStream.OnNext(
                value: _conferenceManagerStream.Value.With(
                    applications: apps
                )
            );
        }

        public void UnselectAll()
        {
            // Same rebuild as SetSelected, but every flag is set to false.
            var apps = _conferenceManagerStream.Value.Applications.Select(
                a => a.With(
                    selected: false
                )
            ).ToList();
            _conferenceManagerStream.OnNext(
                value: _conferenceManagerStream.Value.With(
                    applications: apps
                )
            );
        }

        public ConferenceSystemType GetSelected(ConferenceSystemType selectedVc = ConferenceSystemType.None)
        {
            // An explicit type other than None is returned as is, without reading the state. With
            // None, the first selected application's type is used, or None when nothing is
            // selected.
            if (selectedVc == ConferenceSystemType.None)
            {
                var con = _conferenceManagerStream.Value.Applications.FirstOrDefault(
                    a => a.Selected
                );
                if (con == null)
                {
                    return (ConferenceSystemType.None);
                }
                else
                {
                    return (con.Type);
                }
            }
            return (selectedVc);
        }

        public IEnumerable<ConferenceApplicationState> GetApplications()
        {
            // Returns the sequence held by the current state; the commands here publish new states
            // rather than changing it.
            return (_conferenceManagerStream.Value.Applications);
        }
    }
}
