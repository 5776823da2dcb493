/*
 * Keeps the application's main state in a behavior subject and reacts to the room and personal
 * meeting lists, shared-calendar user data, application and conference-system lists, localization
 * and whiteboard pipe and event streams, all wired up in the constructor. The room and personal
 * meeting lists are combined and handed to SetCurrentMeeting. Whiteboard activity and token
 * changes restart a user-idle timer, and meeting entry or a five-minute poll refreshes the
 * leave-meeting request. UpdateCurrentMeeting rewrites the checked-in meeting in both calendars.
 * SendAppointmentsToMobileApps builds meeting cards, masks host data per configuration and sends
 * them through the whiteboard interaction service. SetConfigurationKey stores a changed key in the
 * state and saves it to file.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Timers;
using System.Windows;
using Newtonsoft.Json.Linq;
using Optional;
using Galvitia.Service.Actors.Interface;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using Galvitia.VC.Webex;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Data;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using Timer = System.Timers.Timer;

#endregion

namespace GalbeLix.Actor
{
    public partial class MainActor : IMainCommandHandler
    {
        #region Events

        public event EventHandler ExtendTimeElapsed;
        public event EventHandler OpenSettingsRaised;
        public EventHandler<LaunchedMeetingData> OnVideoMeetingLaunched;
        public EventHandler OnVideoMeetingClosed;

        #endregion

        #region Streams

        /// <summary>
        /// Wraps the private subject as a behavior starting at DefaultStateValue; each read of the
        /// property calls ToBehavior again on the same subject.
        /// </summary>
        public IBehavior<MainState> StateStream =>
            _stateStream.ToBehavior(DefaultStateValue);

        public IBehavior<Uri> ImageUriStream =>
            _imageUriStream.ToBehavior(DefaultImageUriValue);

        #endregion

        #region Private Variables

        /// <summary>
        /// Current main state: code reads it through Value and replaces it by pushing a With(...)
        /// copy, so a read followed by OnNext is not atomic between concurrent callers.
        /// </summary>
        private BehaviorSubject<MainState> _stateStream { get; } = new BehaviorSubject<MainState>(DefaultStateValue);
        private BehaviorSubject<Uri> _imageUriStream { get; } = new BehaviorSubject<Uri>(DefaultImageUriValue);
        
        private CancellationTokenSource sendUserInfoCTS;
        /// <summary>
        /// Cancelled and replaced before each RequestUpdateLeaveMeeting call, so only the most
        /// recent request keeps a live token.
        /// </summary>
        private CancellationTokenSource updateLeaveMeetingCTS;

        /// <summary>
        /// Recomputed from the meeting list in Presence start mode; in every other mode it stays
        /// true.
        /// </summary>
        private bool _canStartInstantMeeting = true;

        private WebexManager _webexManager;
        /// <summary>
        /// Countdown length comes from DataProvider.NotifyEndMeetingTimeout, read as seconds.
        /// </summary>
        private TimeSpan _extendCountdown = TimeSpan.FromSeconds(DataProvider.NotifyEndMeetingTimeout);
        /// <summary>
        /// Ticks every second; its Elapsed handler is attached only when meeting extension is
        /// allowed.
        /// </summary>
        private Timer _timerExtendCountdown = new Timer(1000);
        /// <summary>
        /// Fires after 10 seconds without whiteboard activity; Stop then Start restarts the full
        /// interval.
        /// </summary>
        private Timer _timerUserIdle = new Timer(10000);
        private Timer _timerExtendVideconferenceBtnLoader = new Timer(5000);
        private readonly DateTime _appStartedAt = DateTime.Now;

        private readonly IBehavior<Option<IEnumerable<MeetingState>>> _meetingListStream;
        private readonly IObservable<ConferenceSystemState> _conferenceSystemStream;
        private readonly IObservable<SharedCalendarState> _sharedCalendarStateStream;
        private readonly ICalendarCommandHandler _roomCalendarCommandHandler;
        private readonly ISystemResourceCommandHandler _systemResourceCommandHandler;
        private readonly ISharedCalendarCommandHandler _sharedCalendarCommandHandler;
        private readonly IApplicationManagerCommandHandler _applicationManagerCommandHandler;
        private readonly IConferenceManagerCommandHandler _conferenceManagerCommandHandler;
        private readonly IPopupCommandHandler _popupCommandHandler;
        private readonly IToastCommandHandler _toastCommandHandler;
        private readonly IWhiteboardInteractionService _whiteboardInteractionService;
        private readonly ISystemResourceService _systemResourceService;
        private readonly ICalendarSharingService _calendarSharingService;
        private readonly IWhiteboardPipeServerCommandHandler _whiteboardPipeServerCommandHandler;

        /// <summary>
        /// Separate locks keep appointment sending and current-meeting updates from blocking each
        /// other.
        /// </summary>
        private object _lockSendAppointments = new object();
        private object _lockUpdateCurrentMeeting = new object();
        private object _lock = new object();
        private DateTime _healthCheckMailSentDate;
        private readonly IMailService _mailService;
        private DateTime _countdownEndDate;
        private string _instantMeetingIdFromPersonal = string.Empty;
        private string _meetNowId = string.Empty;
        private ConferenceSystemType _meetNowAv = ConferenceSystemType.None;
        private string _meetNowUrl = string.Empty;
        private MeetingState _lastRunningMeeting;
        private bool _updatedEndScreenState = true;
        private bool _ingoingVideoMeetingLocked;
        private MeetingState _askDeleteMeetingState;
        private bool _disconnectAfterSaving = false;
        private string _connectedUserId;
        private bool _isUserConnected;
        private ConferenceSystemType _ignoreCloseIncomingVideoMeetingType = ConferenceSystemType.None;
        private string _connectedUserName;
        private string _connectedUserEmail;
        private string _connectedUserAvatar;

        #endregion

        #region Constructor

        /// <summary>
        /// Fields are assigned before any subscription because subscribing can deliver a current
        /// value at once and run handlers that use them.
        /// </summary>
        public MainActor(
            IBehavior<Option<IEnumerable<MeetingState>>> meetingListStream,
            IObservable<IEnumerable<LocalizationLanguageState>> localizationStream,
            IObservable<ApplicationManagerState> applicationManagerStream,
            IObservable<ConferenceSystemState> conferenceSystemStream,
            IObservable<MainState> mainStateStream,
            IObservable<SharedCalendarState> sharedCalendarStateStream,
            IObservable<WhiteboardPipeState> whiteboardPipeStream,
            IObservable<WhiteboardEventState> whiteboardStateStream,
            ICalendarCommandHandler calendarCommandHandler,
            ISystemResourceCommandHandler systemResourceCommandHandler,
            ISharedCalendarCommandHandler sharedCalendarCommandHandler,
            IApplicationManagerCommandHandler applicationManagerCommandHandler,
            IConferenceManagerCommandHandler conferenceManagerCommandHandler,
            IPopupCommandHandler popupCommandHandler,
            IToastCommandHandler toastCommandHandler,
            IWhiteboardPipeServerCommandHandler whiteboardPipeServerCommandHandler,
            IWhiteboardInteractionService whiteboardInteractionService,
            IMailService mailService,
            ISystemResourceService systemResourceService,
            ICalendarSharingService calendarSharingService
        )
        {
            OnVideoMeetingLaunched = IngoingVideoMeetingLaunched;
            OnVideoMeetingClosed = VideoMeetingClosed;
            _meetingListStream = meetingListStream;
            _conferenceSystemStream = conferenceSystemStream;
            _sharedCalendarStateStream = sharedCalendarStateStream;
            _whiteboardInteractionService = whiteboardInteractionService;
            _systemResourceCommandHandler = systemResourceCommandHandler;
            _systemResourceService = systemResourceService;
            _roomCalendarCommandHandler = calendarCommandHandler;
            _sharedCalendarCommandHandler = sharedCalendarCommandHandler;
            _popupCommandHandler = popupCommandHandler;
            _toastCommandHandler = toastCommandHandler;
            _conferenceManagerCommandHandler = conferenceManagerCommandHandler;
            _applicationManagerCommandHandler = applicationManagerCommandHandler;
            _calendarSharingService = calendarSharingService;
            _mailService = mailService;
            _whiteboardPipeServerCommandHandler = whiteboardPipeServerCommandHandler;

            // Every five minutes, while a meeting or light meeting is running, the leave-meeting
            // request is reissued with a fresh token and the previous one cancelled.
            Observable.Interval(TimeSpan.FromMinutes(5)).Subscribe(_ =>
            {
                if (_stateStream.Value.ScreenState.IsMeetingStarted || _stateStream.Value.ScreenState.IsLightMeetingStarted)
                {
                    updateLeaveMeetingCTS?.Cancel();
                    updateLeaveMeetingCTS = new CancellationTokenSource();
                    _whiteboardInteractionService.RequestUpdateLeaveMeeting(updateLeaveMeetingCTS.Token);
                }
            });

            // With health checks enabled, PerformHealthCheck runs every nine seconds for the
            // actor's lifetime; the subscription is never disposed.
            if (DataProvider.IsHealthCheckEnabled)
            {
                Observable.Interval(TimeSpan.FromSeconds(9)).Subscribe(_ => { PerformHealthCheck(); });
            }

            // CombineLatest emits only after both streams have produced a value, then on each
            // change of either. Meetings flagged OverrideHasBeenDeleted are dropped, and an empty
            // option reaches SetCurrentMeeting as a null list.
            _meetingListStream
                .CombineLatest(sharedCalendarStateStream, (meetingListOption, sharedCalendarState) => (MeetingListOption: meetingListOption, SharedCalendarState: sharedCalendarState))
                .Select(group =>
                (
                    MeetingList: group.MeetingListOption.Match(
                        some: meetingList => meetingList.Where(c => !c.OverrideHasBeenDeleted),
                        none: () => default(IEnumerable<MeetingState>)
                    ),

                    SharedCalendarState: group.SharedCalendarState
                ))
                .Subscribe(data => { SetCurrentMeeting(data.MeetingList, data.SharedCalendarState); });

            // Each shared-calendar field is projected and deduplicated, so its handler runs only
            // when that field actually changes.
            sharedCalendarStateStream.Select(c => c.ConnectedStorages).DistinctUntilChanged()
                .Subscribe(ConnectedStorageListChanged);
            sharedCalendarStateStream.Select(c => c.UserId).DistinctUntilChanged().Subscribe(UserIdChanged);
            sharedCalendarStateStream.Select(c => c.OverridenUserName).DistinctUntilChanged()
                .Subscribe(OverridenUserNameChanged);
            sharedCalendarStateStream.Select(c => c.Email).DistinctUntilChanged().Subscribe(EmailChanged);
            sharedCalendarStateStream.Select(c => c.UserAvatar).DistinctUntilChanged().Subscribe(UserAvatarChanged);
            sharedCalendarStateStream.Select(c => c.Connected).DistinctUntilChanged().Subscribe(SharedCalendarUserConnectionState);

            applicationManagerStream.Subscribe(ss =>
            {
                AppsListingChanged(ss);
            });
            conferenceSystemStream.Subscribe(AppsAllowingChanged);
            // Each language becomes a hidden, non-launcher email application named by its key and
            // holding its email addresses; the Add call also gets a predicate matching an existing
            // application of that name.
            localizationStream.Subscribe(languages =>
            {
                languages.ToList().ForEach(language =>
                {
                    // One OnNext per language, so subscribers see an intermediate state after each
                    // language before the language list itself is set.
                    _stateStream.OnNext(_stateStream.Value.With(null, null, null, null, null, null, null,
                        _stateStream.Value.ApplicationManagerState.With(_stateStream.Value.ApplicationManagerState
                            .Applications.Add(new EmailApplicationState
                            {
                                IsApp = false,
                                IsTrain = false,
                                IsCmd = false,
                                IsBrowser = false,
                                MonitorNumbers = new List<int>(),
                                Name = language.Key,
                                IsCollaborationApp = false,
                                IsPreMeetingApp = false,
                                LaunchArgs = null,
                                LauncherMode = AppLauncherModeEnum.Frontal,
                                ShowInLauncherApps = false,
                                Visible = false,
                                Image = null,
                                PackageFamily = null,
                                TileId = null,
                                ZOrder = 0,
                                Emails = new List<EmailUserState>(language.Emails.Select(em => new EmailUserState
                                    {EmailAddress = em.EmailAddress, Id = em.Id}))
                            }, application => application.Name == language.Key))));
                });
                // After the email applications, the full language list is stored as the available
                // languages.
                _stateStream.OnNext(_stateStream.Value.With(null, null, null, null, null, _stateStream.Value.LocalizationState.With(availableLanguages: languages)));
            });

            // Incoming main states are handled only when non-null and different from the previous
            // one.
            mainStateStream.Where(m => m != null).DistinctUntilChanged().Subscribe(StateValueNexted);

            // Keeps the static LocalizationHelper language in step with the selected language in
            // the state.
            _stateStream.Select(c => c.LocalizationState.SelectedLanguage).DistinctUntilChanged().Subscribe(loc =>
            {
                LocalizationHelper.CurrentLanguage = loc;
            });

            // In Presence mode an instant meeting is allowed when some meeting is checked in or
            // none can join the room. Example: two meetings, none checked in, one with CanJoinRoom
            // gives false. A null meeting list gives true.
            if (DataProvider.StartInstantMode == StartInstantMode.Presence)
            {
                _stateStream.Select(c =>
                {
                    if (c?.Meetings != null)
                    {
                        return c.Meetings.Any(m => m.HasCheckin) || !c.Meetings.Any(m => m.CanJoinRoom);
                    }

                    return true;
                }).DistinctUntilChanged().Subscribe(result => { _canStartInstantMeeting = result; _whiteboardInteractionService.SetCanStartInstantMeeting(result); });
            }
            else
            {
                // Other start modes allow instant meetings unconditionally.
                _canStartInstantMeeting = true;
            }

            whiteboardPipeStream.Where(c => !string.IsNullOrWhiteSpace(c.Language)).Select(c => c.Language).DistinctUntilChanged()
                .Subscribe(CurrentLanguageChanged);

            // When the whiteboard app's started flag changes, a disallowed instant-meeting flag is
            // resent before the status handler runs; a true value is not resent here.
            whiteboardPipeStream.Select(c => c.AppStarted).DistinctUntilChanged().Subscribe(res =>
            {
                if (!_canStartInstantMeeting)
                {
                    _whiteboardInteractionService.SetCanStartInstantMeeting(_canStartInstantMeeting);
                }

                WhiteboardAppWebsocketStatusChanged(res);
            });

            // A token change during a started meeting, with instant meetings disallowed, counts as
            // activity and restarts the idle countdown.
            whiteboardPipeStream.Select(c => c.RmsToken).DistinctUntilChanged().Subscribe(val =>
            {
                if (_stateStream.Value.ScreenState.IsMeetingStarted && _canStartInstantMeeting != true)
                {
                    _timerUserIdle.Stop();
                    _timerUserIdle.Start();
                }
            });

            // The whiteboard's and the Pod's requests; the phone user's RMS token emptied (the first, default,
            // value is no sign-out).
            whiteboardStateStream.Subscribe(WhiteboardServiceMessageReceived);
            whiteboardPipeStream.Select(c => c.RmsToken).DistinctUntilChanged().Skip(1).Subscribe(TerminateAllMeetings);

            // Any new whiteboard event restarts the idle timer during a started meeting, or during
            // a light meeting when instant meetings are disallowed.
            whiteboardStateStream.DistinctUntilChanged().Subscribe(res =>
            {
                if (_stateStream.Value.ScreenState.IsMeetingStarted || (_stateStream.Value.ScreenState.IsLightMeetingStarted && _canStartInstantMeeting != true))
                {
                    _timerUserIdle.Stop();
                    _timerUserIdle.Start();
                }
            });

            _stateStream.Select(s => s.ScreenState.HasCurrentMeeting || s.ScreenState.IsLightMeetingStarted).DistinctUntilChanged().Subscribe(val =>
            {
                // The whiteboard shows the session state.
                IsInMeetingChanged(val);
                // Entering a meeting or light meeting also refreshes the leave-meeting request
                // with a new token.
                if (val)
                {
                    updateLeaveMeetingCTS?.Cancel();
                    updateLeaveMeetingCTS = new CancellationTokenSource();
                    _whiteboardInteractionService.RequestUpdateLeaveMeeting(updateLeaveMeetingCTS.Token);
                }
            });

            // The countdown timer only gets its handler here; starting it happens elsewhere.
            if (DataProvider.AllowMeetingExtension)
            {
                _timerExtendCountdown.Elapsed += NotifyAnotherMeetingExtension;
            }

            // In digital signage mode the idle timer is started at once, so UserIdleTimeout can
            // fire ten seconds after construction.
            if (DataProvider.DigitalSignageActive)
            {
                _timerUserIdle.Elapsed += UserIdleTimeout;
                _timerUserIdle.Start();
            }

            StartCalendarTimers();
        }

        #endregion

        #region Setup

        /// <summary>
        /// Applies the updater to the first checked-in meeting of the personal list, then of the
        /// room list, and republishes each list sorted by start date. A list without a checked-in
        /// meeting is left untouched, and if both lists hold one, the updater runs once per list.
        /// </summary>
        public void UpdateCurrentMeeting(Func<MeetingState, MeetingState> updater)
        {
            lock (_lockUpdateCurrentMeeting)
            {
                var inMemoryMeetings = new List<MeetingState>();
                // Subscribing and disposing at once reads the current personal meetings only if
                // the stream emits synchronously on subscribe; otherwise the list stays empty and
                // the personal step is skipped.
                _sharedCalendarStateStream.Subscribe(sc => inMemoryMeetings = sc.PersonalMeetings.ToList()).Dispose();
                var smCurrentPersonalMeeting = inMemoryMeetings.FirstOrDefault(c => c.HasCheckin);
                if (smCurrentPersonalMeeting != null)
                {
                    // The meeting is removed and re-added after updating, so its list position is
                    // restored only by the OrderBy below.
                    inMemoryMeetings.Remove(smCurrentPersonalMeeting);
                    smCurrentPersonalMeeting = updater(smCurrentPersonalMeeting);
                    inMemoryMeetings.Add(smCurrentPersonalMeeting);
                    _sharedCalendarCommandHandler.UpdateMeetingList(inMemoryMeetings.OrderBy(c => c.TimeSlot.StartDate)
                        .AsEnumerable());
                }

                // An empty room-list option is treated as no meetings, so the room step is
                // skipped.
                inMemoryMeetings = _meetingListStream.Value.ValueOr(Enumerable.Empty<MeetingState>()).ToList();
                var smCurrentMeeting = inMemoryMeetings.FirstOrDefault(c => c.HasCheckin);
                if (smCurrentMeeting != null)
                {
                    inMemoryMeetings.Remove(smCurrentMeeting);
                    smCurrentMeeting = updater(smCurrentMeeting);
                    inMemoryMeetings.Add(smCurrentMeeting);
                    _roomCalendarCommandHandler.UpdateMeetingList(inMemoryMeetings.OrderBy(c => c.TimeSlot.StartDate).AsEnumerable());
                }
            }
        }

        public void SetupWebexManager(WebexManager webexManager)
        {
            _webexManager = webexManager;
        }
        #endregion

        #region Setters

        /// <summary>
        /// Room cards come first, then personal cards appended by the same synchronous
        /// subscribe-and-dispose read; both lists include instant-meeting placeholders. The lock
        /// keeps concurrent calls from interleaving their card lists.
        /// </summary>
        public void SendAppointmentsToMobileApps()
        {
            List<MeetingState> meetings;
            lock (_lockSendAppointments)
            {
                meetings = PrepareMeetingCards(_stateStream.Value.Meetings, AppointmentType.Room, true);
                _sharedCalendarStateStream.Subscribe(sc => meetings.AddRange(PrepareMeetingCards(sc.PersonalMeetings, AppointmentType.Personal, true)))
                    .Dispose();

                var conferenceApplications = _conferenceManagerCommandHandler.GetApplications().Where(ss => ss.Allowed).ToList();
                var sessionState = GetSessionState();

                List<MeetingState> meretingsVisibility;

                // Host data is masked per configuration: Everything clears the host,
                // Title_Training keeps the host name or falls back to the localized "Meeting",
                // Hide_Time_and_Organizer_Information always uses "Meeting", and Teamers or any
                // other value leaves cards unchanged.
                switch (DataProvider.DisplayMeetingInfo)
                {
                    case CalendarPresentationEnum.Everything:
                        meretingsVisibility = meetings.Select(c => c.WithHost(null)).ToList();
                        break;
                    case CalendarPresentationEnum.Teamers:
                        meretingsVisibility = meetings;
                        break;
                    case CalendarPresentationEnum.Title_Training:
                        meretingsVisibility = meetings.Select(c => c.WithHost(!string.IsNullOrWhiteSpace(c.Host?.Name)
                            ? c.Host.Name
                            : LocalizationHelper.GetLocalization("Meeting"))).ToList();
                        break;
                    case CalendarPresentationEnum.Hide_Time_and_Organizer_Information:
                        meretingsVisibility = meetings.Select(c => c.WithHost(LocalizationHelper.GetLocalization("Meeting")))
                            .ToList();
                        break;
                    default:
                        meretingsVisibility = meetings;
                        break;
                }

                // Sends the masked cards together with the light-meeting flag, the allowed
                // conference applications and the session state.
                _whiteboardInteractionService.SetAppointments(
                    meretingsVisibility,
                    _stateStream.Value.ScreenState.IsLightMeetingStarted,
                    conferenceApplications,
                    sessionState
                );
            }
        }
        public void SendCanStartInstantMeetingToMobileApps()
        {
            _whiteboardInteractionService.SetCanStartInstantMeeting(_canStartInstantMeeting);
        }

        #endregion

        #region Utilitary

        /// <summary>
        /// Returns the meetings in their input order, optionally preceded by a placeholder for the
        /// free time before the meeting at index 0; the input is not sorted here.
        /// </summary>
        public List<MeetingState> PrepareMeetingCards(IEnumerable<MeetingState> meetingStates, AppointmentType appointmentType, bool includeInstantMeeting)
        {
            var MeetingsToDisplay = new List<MeetingState>();
            // A null input is treated as an empty list.
            var meetings = meetingStates != null ? meetingStates.ToList() : new List<MeetingState>();
            
            if (meetings.Count() == 0)
            {
                // With no meetings, a single placeholder runs from now to sixty minutes later.
                MeetingsToDisplay.Add(CreateFakeMeetingState(DateTime.Now, DateTime.Now.AddMinutes(60), appointmentType));
            }
            else
            {
                if (includeInstantMeeting)
                {
                    // Example: at 10:00 with the first meeting at 10:30, the gap is 30 minutes, so
                    // a 10:00–10:30 placeholder is added; at 10:00:30 the gap is 0.5 minutes and
                    // none is added. A meeting already under way gives a negative gap and no
                    // placeholder.
                    if ((meetings.ElementAt(0).TimeSlot.StartDate - DateTime.Now).TotalMinutes >= 1)
                    {
                        MeetingsToDisplay.Add(CreateFakeMeetingState(DateTime.Now, meetings.ElementAt(0).TimeSlot.StartDate, appointmentType));
                    }
                }

                // Copies every meeting except the last, which is added after the loop, so all
                // meetings appear once.
                for (var i = 0; i < meetings.Count() - 1; i++)
                {
                    var currentMeeting = meetings[i];

                    MeetingsToDisplay.Add(currentMeeting);
                }

                MeetingsToDisplay.Add(meetings.Last());
            }

            return MeetingsToDisplay;
        }

        public void SetConfigurationKey(string key, string value)
        {
            // Changes are detected by comparing the new value with the key's current value.
            var currentValue = _stateStream.Value.ConfigurationValues.TryGetValueOrDefault(key);
            // An equal value skips both the state update and the file write.
            if (currentValue != value)
            {
                _stateStream.OnNext(_stateStream.Value.With(configValues: _stateStream.Value.ConfigurationValues.Set(key, value)));

                // Saves the whole state, not just the key, after the new value has been pushed so
                // the file holds it.
                _systemResourceCommandHandler.SaveConfigurationToFile(_stateStream.Value);
            }
        }
        #endregion
    }
}
