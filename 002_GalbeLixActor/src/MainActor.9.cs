using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Timers;
using Optional;
using Optional.Unsafe;
using Galvitia.Core;
using Galvitia.Core.Helpers;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using Timer = System.Timers.Timer;

namespace GalbeLix.Actor
{
    public partial class MainActor : IMainCommandHandler
    {

        private enum HdmiMode
        {
            Default, Barco
        }

        /// <summary>
        /// Wires every event stream and timer once at construction; the state subject is created
        /// first because the storage, user and localization handlers below all read and replace its
        /// current value.
        /// </summary>
        public MainActor()
        {
            _stateStream = new BehaviorSubject<MainState>(DefaultStateValue);

            _actorContext = MainActorContext.Instance;
            _actorContext.ActorMainStateReference = _stateStream.AsObservable();

            _systemResourceCommandHandler = _actorContext.GetActor<ISystemResourceCommandHandler>();
            var eventEmitter = _actorContext.RegisterEventStream<IEnumerable<StorageEnum>>();
            eventEmitter.Subscribe(ConnectedStorageListChanged);

            _popupCommandHandler = _actorContext.GetActor<IPopupCommandHandler>();
            _toastCommandHandler = _actorContext.GetActor<IToastCommandHandler>();
            _roomCalendarCommandHandler = _actorContext.GetActor<ICalendarCommandHandler>();
            _sharedCalendarCommandHandler = _actorContext.GetActor<ISharedCalendarCommandHandler>();
            _localizationCommandHandler = _actorContext.GetActor<ILocalizationCommandHandler>();

            #region Connected User
            _actorContext.RegisterEventStream<string>("ConnectedUserId")
                         .Subscribe(UserIdChanged);

            _actorContext.RegisterEventStream<string>("ConnectedUserName")
                         .Subscribe(OverridenUserNameChanged);

            _actorContext.RegisterEventStream<string>("ConnectedUserEmail")
                         .Subscribe(EmailChanged);

            _actorContext.RegisterEventStream<byte[]>("ConnectedUserAvatar")
                         .Subscribe(UserAvatarChanged);

            _actorContext.RegisterEventStream<bool>("IsUserConnected")
                         .Subscribe(SharedCalendarUserConnectionState);
            #endregion
            _actorContext.RegisterEventStream<ApplicationManagerState>()
                         .Subscribe(AppsListingChanged);

            _actorContext.RegisterEventStream<ConferenceSystemState>()
                         .Subscribe(AppsAllowingChanged);

            _actorContext.RegisterEventStream<IEnumerable<LocalizationLanguageState>>()
                         .Subscribe(localization =>
                         {
                             _stateStream.OnNext(_stateStream.Value.With(localizationState: _stateStream.Value.LocalizationState.With(null, localization)));
                         });


            // Only the selected language and configuration values are taken from an incoming main
            // state; the rest of the local state is kept.
            _actorContext.RegisterEventStream<MainState>()
                         .Subscribe(StateValueNexted);

            _actorContext.RegisterEventStream<bool>("CanStartInstantMeeting")
                         .Subscribe(v =>
                         {
                             _canStartInstantMeeting = v;

                             SendCanStartInstantMeetingToMobileApps();
                         });

            _actorContext.RegisterEventStream<string>("CurrentLanguage")
                         .Subscribe(lang =>
                         {
                             _stateStream.OnNext(_stateStream.Value.With(localizationState: _stateStream.Value.LocalizationState.With(selectedLanguage: lang)));

                             // A language change is written to the configuration file immediately,
                             // so it survives a restart.
                             _systemResourceCommandHandler.SaveConfigurationToFile(_stateStream.Value);
                         });

            _actorContext.RegisterEventStream<bool>("WhiteboardAppWebsocketStatus")
                         .Subscribe((started) =>
                         {
                             if (started)
                             {
                                 Logger.Info("Whiteboard app started. Synchronizing...");

                                 _whiteboardInteractionService
                                     .SetPodPluginSettings(
                                         keepAlive: DataProvider.KeepMobileSessionAlive,
                                         productVersion: VersionPropertiesDefinition.Instance.Version.ToString(),
                                         screenDefinitions: DataProvider.ScreenDefinitions
                                     );
                             }
                         });

            _actorContext.RegisterEventStream<string>("TerminateAllMeetings")
                         .Subscribe((token) =>
                         {
                             // Only an empty or whitespace token triggers this cleanup; any real
                             // token is ignored.
                             if (string.IsNullOrWhiteSpace(token))
                             {
                                 try
                                 {
                                     if (DataProvider.KeepMobileSessionAlive)
                                     {
                                         MeetingState personalCurrentMeeting = null;

                                         // Relies on the shared calendar stream delivering its
                                         // current value synchronously on subscribe, otherwise the
                                         // meeting would still be null at the check below.
                                         _sharedCalendarStateStream.Subscribe(c =>
                                         {
                                             personalCurrentMeeting = c.PersonalMeetings.FirstOrDefault(m => m.HasCheckin);
                                         });

                                         if (personalCurrentMeeting != null)
                                         {
                                             // The checked-in personal meeting is re-added as a
                                             // local copy of a personal meeting
                                             // (isFakeFromInstantPersonal) and flagged to skip the calendar server,
                                             // so the room list keeps it while the shared state is
                                             // cleared.
                                             var m = personalCurrentMeeting.With(isFakeFromInstantPersonal: true).WithFlag("IgnoreExchange", true);

                                             var newList = _meetingListStream.Value.ValueOr(Enumerable.Empty<MeetingState>()).ToList();
                                             newList.Add(m);
                                             _roomCalendarCommandHandler.UpdateMeetingList(newList);
                                         }
                                     }
                                 }
                                 catch (Exception ex)
                                 {
                                     Logger.Error(ex, "MainActor.DisconnectUser");
                                 }

                                 // Shared state is cleaned even when preserving the meeting
                                 // failed, because the exception is only logged.
                                 _sharedCalendarCommandHandler.CleanRMSState();
                             }
                         });


            _actorContext.RegisterEventStreamObservable<WhiteboardEventState>("WhiteboardServiceMessageReceived")
                         .Subscribe(state =>
                         {
                             Logger.Info($"Whiteboard App action: {state.EventType} ({state.Parameter}).");

                             ProcessWhiteboardStateStream(state);
                         });


            _actorContext.RegisterEventStream<bool>("IsInMeeting")
                         .Subscribe(v =>
                         {
                             _whiteboardInteractionService.SetSessionState(v ? "HasCurrentMeeting" : "Free");
                         });

            _timerExtendCountdown.Elapsed += NotifyAnotherMeetingExtension;

            _timerUserIdle = new Timer();
            _timerUserIdle.Interval = DataProvider.ScreensaverTime;
            // Runs once per start; it must be restarted elsewhere to check idleness again.
            _timerUserIdle.AutoReset = false;
            _timerUserIdle.Elapsed += UserIdleTimeout;

            _timerCalendar = new Timer();
            // Calendar refresh is clamped to at least ten seconds; with a configured value of 3000
            // the timer still waits 10000 ms.
            _timerCalendar.Interval = (double)Math.Max(DataProvider.CalendarRefreshInterval, 10_000);
            _timerCalendar.AutoReset = false;
            _timerCalendar.Start();

            // The repeating refresh timer exists only when the interval exceeds ten seconds, and
            // it skips the lookup while no user is connected.
            if (DataProvider.CalendarRefreshInterval > 10_000)
            {
                Timer timerCalendarDelay = new Timer();
                timerCalendarDelay.Interval = DataProvider.CalendarRefreshInterval;
                timerCalendarDelay.AutoReset = true;
                timerCalendarDelay.Elapsed += delegate
                {
                    if (!_isUserConnected) return;
                    try
                    {
                        _roomCalendarCommandHandler.FindTodayRoomAppointment();
                    }
                    finally
                    {

                    }
                };
                timerCalendarDelay.Start();
            }

            SharedCalendarCommandHandler.RegisterMeetingListAction();
        }

    }
}
