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
using GalbeLix.Service.Helper;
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
            eventEmitter.Subscribe(storages =>
            {

                // Each storage flag is true only when that enum value appears in the emitted set;
                // an empty set clears all three flags.
                var modifiedNotCommited = storages.Contains(StorageEnum.ModifiedNotCommited);
                var notModifiedCommited = storages.Contains(StorageEnum.NotModifiedCommited);
                // The nine leading nulls leave the other state parts unchanged, so only the three
                // storage flags are replaced.
                _stateStream.OnNext(_stateStream.Value.With(
                    null, null, null, null, null, null, null, null, null,
                    modifiedNotCommited,
                    storages.Contains(StorageEnum.ModifiedCommited),
                    notModifiedCommited
                ));
            });

            _popupCommandHandler = _actorContext.GetActor<IPopupCommandHandler>();
            _toastCommandHandler = _actorContext.GetActor<IToastCommandHandler>();
            _calendarCommandHandler = _actorContext.GetActor<ICalendarCommandHandler>();
            _sharedCalendarCommandHandler = _actorContext.GetActor<ISharedCalendarCommandHandler>();
            _localizationCommandHandler = _actorContext.GetActor<ILocalizationCommandHandler>();

            #region Connected User
            _actorContext.RegisterEventStream<string>("ConnectedUserId")
                         .Subscribe(userId =>
                         {
                             _connectedUserId = userId;
                             TryUpdateLeaveMeetingPopup();
                         });

            _actorContext.RegisterEventStream<string>("ConnectedUserName")
                         .Subscribe(userName =>
                         {
                             _connectedUserName = userName;
                             TrySendUserSessionInfo();
                         });

            _actorContext.RegisterEventStream<string>("ConnectedUserEmail")
                         .Subscribe(userEmail =>
                         {
                             _connectedUserEmail = userEmail;
                             TrySendUserSessionInfo();
                         });

            _actorContext.RegisterEventStream<byte[]>("ConnectedUserAvatar")
                         .Subscribe(userAvatar =>
                         {
                             if (userAvatar != null && userAvatar.Length > 0)
                             {
                                 // Avatars are recompressed and resized to 200 by 200 before
                                 // Base64 encoding; an empty or null array clears the avatar
                                 // instead.
                                 var bytes = ImageHelper.CompressAndResizeByteImage(50, 200, 200, userAvatar);
                                 _connectedUserAvatar = Convert.ToBase64String(bytes);
                             }
                             else
                             {
                                 _connectedUserAvatar = null;
                             }

                             TrySendUserSessionInfo();
                         });

            _actorContext.RegisterEventStream<bool>("IsUserConnected")
                         .Subscribe(isUserConnected =>
                         {
                             _isUserConnected = isUserConnected;

                             // On sign-out every user field is reset and a pending
                             // save-then-disconnect is dropped, so the next user never inherits
                             // them.
                             if (isUserConnected == false)
                             {
                                 _connectedUserId = string.Empty;
                                 _connectedUserName = string.Empty;
                                 _connectedUserEmail = string.Empty;
                                 _connectedUserAvatar = string.Empty;

                                 _disconnectAfterSaving = false;
                             }

                             TrySendUserSessionInfo();
                             TryUpdateLeaveMeetingPopup();
                         });
            #endregion
            _actorContext.RegisterEventStream<ApplicationManagerState>()
                         .Subscribe(applicationManagerState =>
                         {
                             _stateStream.OnNext(_stateStream.Value.With(applicationManagerState: applicationManagerState));
                         });

            _actorContext.RegisterEventStream<ConferenceSystemState>()
                         .Subscribe(state =>
                         {
                             _stateStream.OnNext(_stateStream.Value.With(conferenceSystemState: state));
                         });

            _actorContext.RegisterEventStream<IEnumerable<LocalizationLanguageState>>()
                         .Subscribe(localization =>
                         {
                             _stateStream.OnNext(_stateStream.Value.With(localizationState: _stateStream.Value.LocalizationState.With(null, localization)));
                         });


            // Only the selected language and configuration values are taken from an incoming main
            // state; the rest of the local state is kept.
            _actorContext.RegisterEventStream<MainState>()
                         .Subscribe(m =>
            {
                // The helper language is set before the new state is published, so subscribers see
                // strings in the new language.
                LocalizationHelper.CurrentLanguage = m.LocalizationState.SelectedLanguage;
                _stateStream.OnNext(
                    _stateStream.Value.With(
                        localizationState: _stateStream.Value.LocalizationState.With(selectedLanguage: m.LocalizationState.SelectedLanguage),
                        configurationValues: m.ConfigurationValues
                    ));
            });

            _actorContext.RegisterEventStream<bool>(nameof(MeetingListHelper.CanStartInstantMeeting))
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
                                         keepMobileSessionAlive: DataProvider.KeepMobileSessionAlive,
                                         defaultHomeVersion: VersionPropertiesDefinition.Instance.Version.ToString(),
                                         screens: DataProvider.ScreenDefinitions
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
                                             // The checked-in personal meeting is re-added as
                                             // tentative and flagged to skip the calendar server,
                                             // so the room list keeps it while the shared state is
                                             // cleared.
                                             var m = personalCurrentMeeting.With(tentative: true).WithFlag("IgnoreExchange");

                                             var newList = _meetingListStream.Value.ValueOr(Enumerable.Empty<MeetingState>()).ToList();
                                             newList.Add(m);
                                             _calendarCommandHandler.UpdateMeetingList(newList);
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
                             Logger.Info($"Whiteboard App action: {state.Button} (key: {state.Key}).");

                             ProcessWhiteboardStateStream(state);
                         });


            _actorContext.RegisterEventStream<bool>("IsInMeeting")
                         .Subscribe(v =>
                         {
                             _whiteboardInteractionService.SetSessionState(v ? "HasCurrentMeeting" : "Free");
                         });

            _timerExtendCountdown.Elapsed += delegate(object sender, ElapsedEventArgs e)
            {
                // Counts down in one-second steps; the event fires on the tick after the countdown
                // reaches zero, then the timer stops.
                if (_extendCountdown == TimeSpan.Zero)
                {
                    _timerExtendCountdown.Stop();
                    ExtendTimeElapsed?.Invoke(sender, e);
                }
                else
                {
                    _extendCountdown = _extendCountdown.Subtract(TimeSpan.FromSeconds(1));
                }
            };

            _timerUserIdle = new Timer();
            _timerUserIdle.Interval = DataProvider.ScreensaverTime;
            // Runs once per start; it must be restarted elsewhere to check idleness again.
            _timerUserIdle.AutoReset = false;
            _timerUserIdle.Elapsed += delegate(object sender, ElapsedEventArgs e)
            {
                try
                {
                    // A meeting starting within five minutes either way suppresses the screensaver
                    // and closes it if it is showing.
                    if (_stateStream.Value.Meetings.Select(m => m.TimeSlot.StartDate.Subtract(DateTime.Now).TotalMinutes).Any(minutes => minutes >= -5 && minutes <= 5))
                    {
                        if (_popupCommandHandler.CurrentPopup().Key == PopupEnum.Screensaver)
                        {
                            _popupCommandHandler.ClosePopups();
                        }
                    }
                    else if (Interop.GetIdleTime().TotalSeconds > 120
                             && _stateStream.Value.ScreenState.FirstLoadHasFinished
                             && _stateStream.Value.ScreenState.IsLightMeetingStarted == false
                             && _stateStream.Value.Meetings.Any(m => m.HasCheckin) == false
                             && _stateStream.Value.PersonalMeetings.Any(m => m.HasCheckin) == false)
                    {
                        _popupCommandHandler.OpenPopup(PopupEnum.Screensaver, DataProvider.DigitalSignageUrl);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "TimerUserIdle.Elapsed");
                }
            };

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
                    if (!_isUserConnected.Value) return;
                    try
                    {
                        _calendarCommandHandler.FindTodayRoomAppointment();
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
