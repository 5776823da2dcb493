/*
 * Wires the main room screen view model to the application's state stream and command handlers.
 * The public parameterless constructor passes singleton actors and handlers to the private one,
 * which does all the setup. Most properties are projections of slices of the main state built with
 * StateStream.Create, and each command is subscribed so that a UI action becomes a call on the
 * main, popup, toast, application-manager or whiteboard handler. Several values are seeded by
 * blocking on the first emission, and some projections read other properties' current values, so
 * the order of assignments matters. A one-second timer tracks the age of the whiteboard passcode
 * and restarts the whiteboard process when it stalls.
 */
using Optional;
using ReactiveObject = ReactiveUI.ReactiveObject;
using Reactive.Bindings;
using Galvitia.Core;
using Galvitia.Core.Helpers;
using Galvitia.Service;
using Galvitia.Service.Actors;
using Galvitia.Service.Actors.Interface;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using GalbeLix.Actor;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using GalbeLix.ViewModel.SubViewModel;

namespace GalbeLix.ViewModel
{
    public partial class MainScreenVM : ReactiveObject
    {
        #region InitHandler
        /// <summary>
        /// Default entry point for the view: it supplies the process-wide Instance of each actor
        /// and handler plus the shared main state stream, so every screen built this way drives the
        /// same singletons.
        /// </summary>
        public MainScreenVM():
        #region Inits
        this(
            GalbeLixMainStateStream.MainStateStream,
            GalbeLixMainCommandHandler.Instance,
            SendMessageActor.Instance,
            SendMessageCommandHandler.Instance,
            GalbeLixApplicationManagerActor.Instance,
            GalbeLixApplicationManagerCommandHandler.Instance,
            GalbeLixToastActor.Instance,
            GalbeLixToastCommandHandler.Instance,
            MainScreenPresentationActor.Instance,
            MainScreenPresentationCommandHandler.Instance,
            GalbeLixPopupActor.Instance,
            GalbeLixPopupCommandHandler.Instance,
            WindowsManagementActor.Instance,
            WindowsManagementHandler.Instance,
            WhiteboardPipeServerActor.Instance,
            WhiteboardPipeServerCommandHandler.Instance,
            WhiteboardInteractionService.Instance)
        {
        }
        #endregion
        /// <summary>
        /// Only this constructor does the work. Statements run top to bottom and several read
        /// values set earlier, so moving a block can change what it sees (for example,
        /// CurrentVideoConference still holds its initial NONE until it is reassigned further
        /// down).
        /// </summary>
        private MainScreenVM(
            MainStateStream StateStream,
            IMainCommandHandler mainCommandHandler,
            ISendMessageActor sendMessageActor,
            ISendMessageCommandHandler sendMessageCommandHandler,
            IApplicationManagerActor applicationManagerActor,
            IApplicationManagerCommandHandler applicationManagerCommandHandler,
            IToastActor toastActor,
            IToastCommandHandler toastMessageCommandHandler,
            IMainScreenPresentationActor mainScreenPresentationActor,
            IMainScreenPresentationCommandHandler mainScreenPresentationHandler,
            IPopupActor popupActor,
            IPopupCommandHandler popupCommandHandler,
            IWindowsManagementActor windowsManagementActor,
            IWindowsManagementHandler windowsManagementHandler,
            IWhiteboardPipeServerActor whiteboardPipeServerActor,
            IWhiteboardPipeServerCommandHandler whiteboardPipeServerCommandHandler,
            IWhiteboardInteractionService whiteboardInteractionService
            )
        {
            //User management
            this.DisconnectUser.Subscribe(o =>
            {
                // The whiteboard pipe user is disconnected first, then the personal meeting that
                // user had checked into is checked out.
                whiteboardPipeServerCommandHandler.DisconnectUser();
                mainCommandHandler.CheckoutCurrentPersonalMeeting();
            });

            //Main
            ExitApplication
                .Subscribe(c => System.Windows.Application.Current.Shutdown(737));

            // In kiosk mode the confirmation flag is never raised, so the exit flow cannot start
            // from this command.
            this.ExitApplicationAsk.Subscribe(o =>
            {
                if (!this.KioskModeEnabled)
                    this.ShowExitApplicationConfirmation.Value = true;
            });
            // Cancel only hides the confirmation; Confirm reuses ExitApplication so the shutdown
            // path exists in one place.
            this.ExitApplicationCancel.Subscribe(o => this.ShowExitApplicationConfirmation.Value = false);
            this.ExitApplicationConfirm.Subscribe(o => this.ExitApplication.Execute());

            // Languages
            var languageStateStream = StateStream.Create(c => c.LocalizationState).Select(c => c.GetSelectedLanguage());
            // Follows whichever language the localization state reports as selected; MeetingVM
            // instances read its current value when they are created.
            LanguageSelected = languageStateStream.ToReactiveProperty();

            var availableLanguagesStateStream = StateStream.Create(c => c.LocalizationState.AvailableLanguages);
            // Each emission of the language list rebuilds every LocalizationLanguageVM, each
            // wrapping a single-value observable of its language rather than a live stream.
            Languages = availableLanguagesStateStream.Select(languages => languages.Select(language => new LocalizationLanguageVM(Observable.Return(language), mainCommandHandler)).ToList()).ToReactiveProperty<IEnumerable<LocalizationLanguageVM>>();

            //ConferenceSystems
            var conferenceSystemsStateStream = StateStream.Create(c => c.ConferenceSystemState.Applications);
            // Rebuilt as a whole on each change of the conference system applications; each item
            // sees a fixed snapshot of its application.
            ConferenceSystems = conferenceSystemsStateStream.Select(stream => stream.Select(stateStream =>
                            new GalbeLix.ViewModel.SubViewModel.ConferenceSystemVM(Observable.Return(stateStream), mainCommandHandler)).ToList()).ToReactiveProperty<IEnumerable<GalbeLix.ViewModel.SubViewModel.ConferenceSystemVM>>();

            // Shared screen-state stream that later handlers query on demand (browser meeting id,
            // ongoing launch flag, current conference type).
            var proxyScreenState = StateStream.Create(c => c.ScreenState);

            // Applications
            var applicationsStream = StateStream.Create(c => c.ApplicationManagerState.Applications);
       
            // Only email applications whose ShowInLauncherApps is false are hidden: for any other
            // application the cast gives null, and null != false is true, so it is kept. An email
            // app with ShowInLauncherApps true is also kept.
            Applications = applicationsStream.Select(stream => stream.Where(a => (a as GalbeLix.State.Data.EmailApplicationState)?.ShowInLauncherApps != false)
                .Select(applicationStream => new ApplicationVM(Observable.Return(applicationStream), applicationManagerCommandHandler, proxyScreenState, mainCommandHandler)).ToList()).ToReactiveProperty<IEnumerable<ApplicationVM>>();

            // RunningMeeting
            var screenStateStream = StateStream.Create(c => c.ScreenState);
            // Picks the meeting shown as running. A personal meeting wins over a room meeting;
            // either counts only when it is checked in and its override-deleted flag is unset.
            // Example: personal checked in and room checked in gives the personal one; personal
            // not checked in and room checked in gives the room one; neither gives null.
            MeetingState selectCurrentMeeting(ScreenState state)
            {
                // The Option values are unwrapped to null so the checks below handle an absent
                // meeting and a present one alike.
                var personalMeeting = state.CurrentPersonalMeeting.ValueOr((MeetingState)null);
                var roomMeeting = state.CurrentRoomMeeting.ValueOr((MeetingState)null);

                if (personalMeeting != null && personalMeeting.HasCheckin && !personalMeeting.OverrideHasBeenDeleted)
                {
                    return personalMeeting;
                }
                else if (roomMeeting != null && roomMeeting.HasCheckin && !roomMeeting.OverrideHasBeenDeleted)
                {
                    return roomMeeting;
                }
                return null;
            }
            // A new MeetingVM is built on every screen-state emission, capturing the language and
            // single conference system values current at that moment; null means no running
            // meeting.
            RunningMeeting = screenStateStream.Select(selectCurrentMeeting).Select(meeting => meeting != null ? new MeetingVM(meeting, this.LanguageSelected.Value, this.SingleConferenceSystem.Value, mainCommandHandler) : null).ToReactiveProperty();
            // True while a booked meeting is checked in or a light meeting runs, as the settings window reads it.
            HasCurrentMeeting = screenStateStream.Select(c => c.HasCurrentMeeting || c.IsLightMeetingStarted).DistinctUntilChanged().ToReactiveProperty();
            // standalone mode
            StateStream.Create(c => c?.Meetings == null || c.Meetings.Any(m => m.HasCheckin) || !c.Meetings.Any(m => m.CanJoinRoom)).Subscribe(running =>
            {
                // Only ever switches the QR profile off here: when the meeting list is null, any
                // meeting is checked in, or none allows joining the room. Nothing in this handler
                // turns it back on.
                if (running)
                    this.CanDisplayQrCodeProfile.Value = false;
            });
            // Room meetings are turned into cards by the main handler (type ROOM, third argument
            // false) and wrapped in MeetingVMs with the language and single conference system
            // current at each emission.
            UpcomingRoomMeetings = StateStream.Create(c => c.Meetings).Select(c => c.ToList()).Select(states => mainCommandHandler
                .PrepareMeetingCards(states, AppointmentType.ROOM, false).Select(m => new MeetingVM(m, this.LanguageSelected.Value, this.SingleConferenceSystem.Value, mainCommandHandler))).ToReactiveProperty();

            // Apply screen state
            screenStateStream.Select(c => c.FirstLoadHasFinished).Subscribe(finished =>
            {
                // Until the first load finishes, the initializing popup stays open; once finished,
                // either the digital signage popup opens or all popups close.
                if (finished)
                {
                    if (DataProvider.DigitalSignageActive)
                    {
                        // When signage is active but no address is configured, a fixed default
                        // address is used instead.
                        var digitalSignageUrl = string.IsNullOrEmpty(DataProvider.DigitalSignageUrl) ? "https://signage.example" : DataProvider.DigitalSignageUrl;
                        popupCommandHandler.OpenPopup(PopupEnum.INITIALIZED, digitalSignageUrl);
                    }
                    else
                    {
                        popupCommandHandler.ClosePopups();
                    }
                }
                else
                {
                    popupCommandHandler.OpenPopup(PopupEnum.INITIALIZING);
                }
            });

            // QR
            QRJoin = new ReactiveProperty<System.Windows.Media.Brush>(StateStream.Create(c => c.WhiteboardPipeState).Select(c => c.ConnectionUrl).Select<string, System.Windows.Media.Brush>(url =>
            {
                WhiteboardAvailable.Value = !string.IsNullOrEmpty(url);
                if (!WhiteboardAvailable.Value)
                {
                    return System.Windows.Media.Brushes.White;
                }
                return BarCodeHelper.Encode(url);
            }));
            // Each passcode emission stamps lastUniquePassUpdate, which the timer below and the
            // expiry sent to the whiteboard both measure from.
            UniquePassCode = new ReactiveProperty<string>(StateStream.Create(c => c.WhiteboardPipeState).Select(c => c.UniquePassCode).Select(c =>
            {
                lastUniquePassUpdate = DateTime.Now;
                return c;
            }));
            // Guards the restart so the whiteboard process is killed once per stall, not on every
            // tick while the passcode stays old.
            bool qrWarnFired = false;
            Observable.Interval(new TimeSpan(0, 0, 1)).Subscribe(x =>
            {
                // Age of the passcode as a percentage of QrTickSeconds (60). Example: 30 s gives
                // 50, 60 s gives 100, 90 s gives 150.
                var elapsedPercent = (DateTime.Now - lastUniquePassUpdate).TotalSeconds * 100 / QrTickSeconds;
                // The bound progress value is clamped to 0..100, while the raw percentage keeps
                // growing for the stall check.
                UniquePassCodeTick.Value = Math.Max(0, Math.Min(100, elapsedPercent));

                // Above 150 (more than 90 s without a new passcode) the passcode is treated as
                // stuck.
                if (elapsedPercent > 150)
                {
                    // The restart is skipped while a mobile user is connected or a meeting runs,
                    // so an active session is not interrupted.
                    if (!qrWarnFired && !MobileUserConnected.Value && !HasCurrentMeeting.Value)
                    {
                        Logger.Warn("Qr code locked, restart whiteboard");
                        qrWarnFired = true;
                        SystemResourceService.KillProcessTreeByName("Whiteboard.exe");
                    }
                }
                else
                {
                    // Once a fresh passcode brings the age back to 150 or less, the recovery is
                    // logged once and the guard is reset for the next stall.
                    if (qrWarnFired)
                        Logger.Warn("Qr code restarted");
                    qrWarnFired = false;
                }
            });
            //other
            CanStartInstantMeeting.Value = CurrentVideoConference.Value == ConferenceSystemType.NONE;
            // Because it is subscribed after the value is set, the handler also runs for the
            // current value, starting or stopping the screen mirroring helper right away; the
            // camera is told the new value each time.
            CanStartInstantMeeting.Subscribe(value => {
                if (value)
                    AirServerHelper.Instance.LaunchAndMonitor();
                else
                    AirServerHelper.Instance.Stop();
                Interop.SendMessageToPodCamera("CanStartInstantMeeting=" + value.ToString());
            });

            // Bound by the view; the popup handling above reacts to the same flag separately.
            FirstLoadHasFinished = screenStateStream.Select(c => c.FirstLoadHasFinished).ToReactiveProperty();

            RoomName = StateStream.Create(c => c.RoomTitle).ToReactiveProperty();
            // The background is chosen once when the screen is built and does not change
            // afterwards.
            BackgroundPicture = new ReactiveProperty<Uri>(DataProvider.NextBackground());

            // Opens the whiteboard on a workspace without starting a light meeting, unlike
            // LaunchWhiteboard.
            this.NewWorkspace.Subscribe(c => mainCommandHandler.LaunchWhiteboard(LaunchWhiteboardState.Workspace));
            this.LaunchWhiteboard.Subscribe(o =>
                {
                    // With passive monitor usage on and no mobile user connected, the action is
                    // replaced by the passive-usage notice.
                    if (DataProvider.PassiveMonitorUsage && !MobileUserConnected.Value)
                    {
                        mainCommandHandler.DisplayPassiveMonitorUsage();
                    }
                    else
                    {
                        // A light meeting is started before the whiteboard opens, so the session
                        // counts as a meeting.
                        mainCommandHandler.StartLightCurrentMeeting(false);
                        mainCommandHandler.LaunchWhiteboard(LaunchWhiteboardState.Spotlight);
                    }
                });
            // The browser gets a meeting id: the room meeting's when it is checked in, else the
            // personal meeting's when checked in, else the light meeting id. The id is read once
            // from the current screen state at the time of the command.
            this.LaunchBrowser.Subscribe(o =>
                applicationManagerCommandHandler.LaunchBrowser(proxyScreenState.Select(state =>
                        state.CurrentRoomMeeting.Match(m => {
                            if (!m.HasCheckin)
                            {
                                return state.CurrentPersonalMeeting.Match(pm => pm.HasCheckin ? pm.Id : state.LightMeetingId, () => state.LightMeetingId);
                            }
                            return m.Id;
                        }, () => state.CurrentPersonalMeeting.Match(pm => pm.HasCheckin ? pm.Id : state.LightMeetingId, () => state.LightMeetingId))
                    ).ToReactiveProperty().Value));

            // Delegates to the application manager, which decides what adding an application
            // involves.
            this.AddApplication.Subscribe(o => applicationManagerCommandHandler.AddApplication());

            // Same passive monitor rule as LaunchWhiteboard applies before any whiteboard is
            // opened.
            this.LaunchAddParticipantsPanel.Subscribe(o =>
            {
                if (DataProvider.PassiveMonitorUsage && !MobileUserConnected.Value)
                {
                    mainCommandHandler.DisplayPassiveMonitorUsage();
                }
                else
                {
                    // For an instant meeting without a meeting URL the extension view is opened
                    // first; the spotlight view is opened in every case.
                    if (RunningMeeting.Value != null && RunningMeeting.Value.IsInstantMeeting.Value && !RunningMeeting.Value.HasMeetingUrl.Value)
                        mainCommandHandler.LaunchWhiteboard(LaunchWhiteboardState.InstantMeetingExtension);
                    mainCommandHandler.LaunchWhiteboard(LaunchWhiteboardState.Spotlight);
                }
            });

            // The whiteboard state passed selects which view the whiteboard shows.
            this.LaunchHome.Subscribe(o => mainCommandHandler.LaunchWhiteboard(LaunchWhiteboardState.Home));
            this.LaunchHdmiPresentation.Subscribe(o => mainCommandHandler.LaunchHdmiPresentation());

            this.VideoConferenceToggleCamera.Subscribe(o => mainCommandHandler.VideoConferenceToggleCamera());
            this.VideoConferenceToggleRecording.Subscribe(o => mainCommandHandler.VideoConferenceToggleRecording());
            this.VideoConferenceToggleShare.Subscribe(val => mainCommandHandler.VideoConferenceToggleShare(val));
            // Terminating may take a while, so it runs on a background task instead of the
            // command's calling thread.
            this.LeaveCurrentMeeting.Subscribe(o => Task.Run(() => mainCommandHandler.TerminateCurrentMeeting()));
            // Blocks until the first emission. CurrentVideoConference is assigned further down, so
            // at this point it still holds NONE.
            LaunchVideoConferenceEnabled.Value = StateStream.Create(c => c.VideoMeetingLaunched).Select(vcLaunched => vcLaunched && new ConferenceSystemType[] { ConferenceSystemType.Teams }.Contains(CurrentVideoConference.Value)).FirstAsync().Wait();

            // Microphones 
            this.MicrophoneToggleMute.Subscribe(o =>
            {
                // The current mute state is read synchronously, then the opposite is applied on a
                // background task; IsMicrophoneMuted changes only if the setter reports success.
                var currentState = HealthCheckWindows.AudioVideoHealth.Default.GetMicrophoneMute();
                Task.Run(() =>
                {
                    if (HealthCheckWindows.AudioVideoHealth.Default.SetMicrophoneMute(!currentState))
                    {
                        this.IsMicrophoneMuted.Value = !currentState;
                    }
                });
            });
            // Join path: with the join popup open, the id and passcode have their spaces removed
            // and a light meeting plus join start only for a non-empty id; otherwise a light
            // meeting starts and the generic join flow opens.
            void LaunchVC()
            {
                // A null current popup is treated as "search", so only an open join popup selects
                // the join-by-id path.
                if ((popupCommandHandler.CurrentPopup().Value ?? "search").ToString().Equals("join", StringComparison.OrdinalIgnoreCase))
                {
                    string joinMeetingId = this.JoinMeetingId.Value.Replace(" ", "");
                    string joinMeetingPasscode = JoinMeetingPasscode.Value.Replace(" ", "");
                    if (!string.IsNullOrEmpty(joinMeetingId))
                    {
                        mainCommandHandler.StartLightCurrentMeeting(false);
                        mainCommandHandler.JoinVideoMeeting(joinMeetingId, joinMeetingPasscode);
                    }
                }
                else
                {
                    mainCommandHandler.StartLightCurrentMeeting(false);
                    mainCommandHandler.StartJoinVideoMeeting(ConferenceSystemType.NONE);
                }
            }
            // Returns false while Jitsi is open. For a room meeting without an online meeting URL,
            // it also requires the account setting matching the current video meeting type; types
            // not listed pass.
            bool CheckPrerequisitesVCJoin(MeetingState meeting, WhiteboardPipeState whiteboardPipe)
            {
                if (whiteboardPipe.JitsiIsOpen)
                {
                    return false;
                }

                if (meeting != null && meeting.AppointmentType == AppointmentType.ROOM && string.IsNullOrWhiteSpace(meeting.OnlineMeetingUrl) == true)
                {
                    switch (mainCommandHandler.GetCurrentVideoMeetingType())
                    {
                        case ConferenceSystemType.Teams:
                            if (string.IsNullOrWhiteSpace(DataProvider.MicrosoftOfficeUsername))
                            {
                                return false;
                            }
                            break;
                        case ConferenceSystemType.Zoom:
                            if (string.IsNullOrWhiteSpace(DataProvider.ZoomEmail))
                            {
                                return false;
                            }
                            break;
                        case ConferenceSystemType.CiscoWebEx:
                            if (string.IsNullOrWhiteSpace(DataProvider.WebexEmail))
                            {
                                return false;
                            }
                            break;
                        case ConferenceSystemType.GoogleMeet:
                            if (string.IsNullOrWhiteSpace(DataProvider.GoogleCalendarUsername))
                            {
                                return false;
                            }
                            break;
                    }
                }

                return true;
            }
            // From the join popup, the typed id and passcode are sent with spaces removed.
            // Otherwise the handler first sets up participant search for the chosen system and, if
            // that system is allowed, may open the second step instead of starting.
            this.LaunchVideoConferenceRunning.Subscribe(conferenceSystemType =>
            {
                string joinMeetingId;
                string joinMeetingPasscode;
                if ((popupCommandHandler.CurrentPopup().Value ?? "search").ToString().Equals("join", StringComparison.OrdinalIgnoreCase))
                {
                    joinMeetingId = this.JoinMeetingId.Value.Replace(" ", "");
                    joinMeetingPasscode = this.JoinMeetingPasscode.Value.Replace(" ", "");
                    mainCommandHandler.JoinVideoMeeting(joinMeetingId, joinMeetingPasscode);
                }
                else
                {
                    // Returns whether the chosen conference system is allowed; a disallowed system
                    // goes straight to StartJoinVideoMeeting.
                    bool conferenceSystemAllowed = mainCommandHandler.SetupVideoConferenceSearchParticipants(conferenceSystemType);
                    if (conferenceSystemAllowed == true)
                    {
                        bool presentation = true;
                        // An instant meeting without a meeting URL still needs one, which the
                        // second step provides.
                        bool missingLink = RunningMeeting.Value != null && RunningMeeting.Value.IsInstantMeeting.Value && RunningMeeting.Value.HasMeetingUrl.Value == false;
                        // Reads the ongoing-launch flag through a temporary property with false as
                        // its initial value, so no value from the stream means false.
                        bool launchAlreadyStarted = proxyScreenState.Select(screen => screen.IngoingVideoMeeting).ToReactiveProperty(false).Value;
                        // The second step is opened only when a link is missing and no launch is
                        // already underway; otherwise the join starts directly.
                        if (missingLink && !launchAlreadyStarted)
                        {
                            if (presentation)
                            {
                                mainCommandHandler.OpenVideoConferenceSecondStep();
                            }
                            else
                            {
                                mainCommandHandler.VideoConferencesSecondStepChosen("search");
                            }
                        }
                        else
                        {
                            mainCommandHandler.StartJoinVideoMeeting(conferenceSystemType);
                        }
                    }
                    else
                    {
                        mainCommandHandler.StartJoinVideoMeeting(conferenceSystemType);
                    }
                }
            });
            // True only when a selected application exists and is allowed; no selection gives
            // false. It is reassigned and kept in sync further down.
            var SelectedConferenceSystemAllowed = StateStream.Create(c => c.ConferenceSystemState.Applications.Where(a => a.Selected))
                .Select(c => c.FirstOrDefault()?.Allowed == true).ToReactiveProperty();
            // An allowed selected system goes straight to the join confirmation; otherwise the
            // user starts at the first step of choosing a system.
            this.LaunchVideoConferenceNew.Subscribe(o =>
            {
                bool conferenceSystemAllowed = SelectedConferenceSystemAllowed.Value;
                if (conferenceSystemAllowed)
                {
                    popupCommandHandler.OpenPopup(PopupEnum.JoinMeetingConfirmation);
                }
                else
                {
                    popupCommandHandler.OpenPopup(PopupEnum.VideoConferencesStep1);
                }
            });
            CanChooseVideoConference = StateStream.Create(c => c.ConferenceSystemState.Applications.Any(app => app.Allowed)).ToReactiveProperty();
            // Exactly one allowed application gives its type; zero or several give NONE. The first
            // state snapshot is awaited synchronously, so construction blocks until the stream
            // emits.
            this.SingleConferenceSystem.Value = StateStream.Create(c =>
                {
                    var allowedApplications = c.ConferenceSystemState.Applications.Where(app => app.Allowed);
                    return allowedApplications.Count() == 1 ? allowedApplications.First().Type : ConferenceSystemType.NONE;
                }).FirstAsync().Wait();
            VideoMeetingLaunched = StateStream.Create(c => c.VideoMeetingLaunched).ToReactiveProperty();
            // Order of preference: the running meeting's online meeting type; if it has none and a
            // light meeting runs, the light meeting's type; if that is NONE, the single allowed
            // system when there is one. Example: no meeting, light meeting with NONE, Teams as the
            // only allowed system gives Teams.
            CurrentVideoConference = proxyScreenState.Select(screenState =>
            {
                var meeting = this.RunningMeeting.Value?.RawState.Value;
                ConferenceSystemType? conferenceType = meeting?.OnlineMeetingType;
                if (!conferenceType.HasValue && screenState.IsLightMeetingStarted)
                {
                    conferenceType = screenState.LightMeetingConfereceType;
                    if (conferenceType == ConferenceSystemType.NONE && this.SingleConferenceSystem.Value != ConferenceSystemType.NONE)
                    {
                        return this.SingleConferenceSystem.Value;
                    }
                }
                return conferenceType ?? ConferenceSystemType.NONE;
            }).ToReactiveProperty();
            // Same decision as CurrentVideoConference, reduced to whether a type other than NONE
            // was found.
            VideoConferenceRecognized = proxyScreenState.Select(screenState =>
            {
                var meeting = this.RunningMeeting.Value?.RawState.Value;
                ConferenceSystemType? conferenceType = meeting?.OnlineMeetingType;
                if (!conferenceType.HasValue && screenState.IsLightMeetingStarted)
                {
                    conferenceType = screenState.LightMeetingConfereceType;
                    if (conferenceType == ConferenceSystemType.NONE && this.SingleConferenceSystem.Value != ConferenceSystemType.NONE)
                    {
                        return true;
                    }
                }
                return conferenceType.HasValue && conferenceType != ConferenceSystemType.NONE;
            }).ToReactiveProperty();
            this.LoadingVideoConference = proxyScreenState.Select(screen => screen.LoadingVideoConference).ToReactiveProperty();
            // Every screen-state change asks the main handler for the current video meeting type
            // and stores its name as text.
            var conferenceTypeChanged = proxyScreenState.Select(screen => mainCommandHandler.GetCurrentVideoMeetingType().ToString()).Subscribe(t => VideoConferenceType.Value = t);

            #region Lightmeetings
            this.IsLightMeetingStarted = StateStream.Create(c => c.ScreenState).Select(screen => screen.IsLightMeetingStarted).ToReactiveProperty();
            this.LightMeetingStartDate = StateStream.Create(c => c.ScreenState).Select(screen => screen.LightMeetingStartDate).ToReactiveProperty();
            this.LightMeetingConfereceType = StateStream.Create(c => c.ScreenState).Select(screen => screen.LightMeetingConfereceType).ToReactiveProperty();
            var meetingsStream = StateStream.Create(c => c.Meetings);
            var sharedStream = StateStream.Create(c => c.SharedCalendarState).Select(c => c.PersonalMeetings);
            var isRoomLightMeetingStarted = StateStream.Create(c => c.ScreenState).Select(screen => screen.IsLightMeetingStarted);
            // Combines room meetings, personal meetings and the light meeting flag; it emits only
            // after all three have emitted, then on any change of one of them.
            var meetingsAndLightStream = meetingsStream.CombineLatest(sharedStream, isRoomLightMeetingStarted, (roomCalendar, personalCalendar, isLightMeetingStarted) => (roomCalendar, personalCalendar, isLightMeetingStarted));

            meetingsAndLightStream.Subscribe(group =>
            {
                // Check for connection 
                if(whiteboardPipeServerCommandHandler.IsUserConnected())
                {
                    // Appointments are pushed to the mobile apps only while a user is connected
                    // through the whiteboard pipe.
                    mainCommandHandler.SendAppointmentsToMobileApps();
                }
            });
            #endregion

            PassiveMonitorUsage = StateStream.Create(c => c.PassiveMonitorUsage).ToReactiveProperty();

            //MeetingExtension
            int GetMaximumExtendDelay(MainState c) => MeetingHelper.GetMaximumExtendDelay(
                DataProvider.MeetingExtensionTime,
                c.ScreenState.CurrentRoomMeeting.Match<DateTime?>(m => m?.TimeSlot.EndDate, () => null),
                c.ScreenState.NextRoomMeeting.Match<DateTime?>(m => m?.TimeSlot.StartDate, () => null));
            // The countdown is shown only when the default countdown action does not terminate the
            // meeting.
            this.ExtendCurrentMeetingCountdownEnabled = DataProvider.DefaultExtendCountdownAction != CountdownAction.TerminateMeeting && DataProvider.DefaultExtendCountdownAction != CountdownAction.TerminateAndDropMeeting;
            // The countdown runs from the moment the expiration popup opens.
            this.ExtendCurrentMeetingCountdown = popupCommandHandler.StateStream.Where(p => p.StateValue == PopupEnum.RoomExpirationPopUp)
                .Select(p => mainCommandHandler.GetExtendCurrentMeetingCountdown()).ToReactiveProperty();
            // The maximum extension comes from the configured extension time, the current room
            // meeting's end and the next room meeting's start; each is null when that meeting is
            // absent.
            this.ExtendCurrentMeetingMaxDelay = StateStream.Create(c => GetMaximumExtendDelay(c)).ToReactiveProperty();
            StateStream.Create(c => c.ExtendCurrentMeetingCountdownEvent).Subscribe(ex => {
                // When the countdown elapses with a running meeting and the default action is
                // ExtendMeeting, the meeting is extended by the configured time; in every other
                // case it is terminated in the background with true passed.
                if (this.RunningMeeting.Value != null && DataProvider.DefaultExtendCountdownAction == CountdownAction.ExtendMeeting)
                {
                    mainCommandHandler.CancelExtendCurrentMeeting();
                    mainCommandHandler.ExtendCurrentMeeting(this.RunningMeeting.Value.RawState.Value, DataProvider.MeetingExtensionTime);
                }
                else
                {
                    mainCommandHandler.CancelExtendCurrentMeeting();
                    Task.Run(() => mainCommandHandler.TerminateCurrentMeeting(true));
                }
            });
            // These two flags are exact complements around 5: a maximum of 6 shows the delay
            // choice, a maximum of 5 or less shows the ignore choice.
            this.ExtendCurrentMeetingDisplayDelay = StateStream.Create(c => GetMaximumExtendDelay(c) > 5).ToReactiveProperty();
            this.ExtendCurrentMeetingDisplayIgnore = StateStream.Create(c => GetMaximumExtendDelay(c) <= 5).ToReactiveProperty();
            // Extending needs a running meeting; the pending countdown is cancelled before the
            // extension by the chosen delay.
            this.ExtendCurrentMeeting.Subscribe(delay => { if (this.RunningMeeting.Value != null) { mainCommandHandler.CancelExtendCurrentMeeting(); mainCommandHandler.ExtendCurrentMeeting(this.RunningMeeting.Value.RawState.Value, delay); }});

            //Popups
            this.OpenPopup.Subscribe(value =>
            {
                // Acts as a toggle: naming the popup already open closes all popups; otherwise the
                // name is parsed into a popup value, and a name that does not parse is ignored.
                if (this.PopupState.Value.StateValue.ToString() == value)
                {
                    popupCommandHandler.ClosePopups();
                }
                else if (Enum.TryParse(value, out PopupEnum popup))
                {
                    popupCommandHandler.OpenPopup(popup);
                }
            });
            this.CanDisplayIncomingMeeting = proxyScreenState.Select(c => c.CanDisplayIncomingMeeting).ToReactiveProperty();
            // Mirrors the popup handler's state so OpenPopup can compare against the open popup.
            popupCommandHandler.StateStream.Subscribe(c => this.PopupState.Value = c);
            this.OpenSettingsMenu.Subscribe(o => popupCommandHandler.OpenPopup(PopupEnum.SettingsMenu));
            this.OpenSettings.Subscribe(o => mainCommandHandler.OpenSettings());
            this.AskLeaveMeeting.Subscribe(o => mainCommandHandler.AskLeaveMeeting());
            this.ConfirmDeleteMeeting.Subscribe(o => mainCommandHandler.ConfirmDeleteMeeting());
            this.CancelExtendCurrentMeeting.Subscribe(o => mainCommandHandler.CancelExtendCurrentMeeting());
            this.ClosePopups.Subscribe(o => popupCommandHandler.ClosePopups());

            //toast messages
            this.ToggleToastMessages.Subscribe(o => toastMessageCommandHandler.TogglePanel());
            // Projects every toast message into a view model on each emission, including dismissed
            // ones; the Has flag below counts only the undismissed.
            this.ToastMessages = toastMessageCommandHandler.StateStream.Select(t => t.Messages.Select(i => new ToastMessageVM(i.Value))).ToReactiveProperty();
            this.HasToastMessage = toastMessageCommandHandler.StateStream.Select(t => t.Messages.Any(m => !m.Value.Dismissed)).ToReactiveProperty();
            // Removing hides a message and dismissing marks it dismissed; both update the stored
            // message by id rather than deleting it.
            this.RemoveToastMessage.Subscribe(uid => toastMessageCommandHandler.Update(uid, message => message.With(visible:false)));
            this.DismissToastMessage.Subscribe(uid => toastMessageCommandHandler.Update(uid, message => message.With(dismissed:true)));

            // Participants ajout sur l'instant meeting
            this.InstantMeetingParticipantsAdd.Subscribe(user => mainCommandHandler.AddMeetingParticipant(user));
            this.InstantMeetingParticipants = StateStream.Create(c => c.MeetingParticipants).ToReactiveProperty();
            // Seeded synchronously from the first snapshot (NONE when nothing is selected), then
            // kept in step by the subscription on the next line.
            this.SelectedConferenceSystem.Value = StateStream.Create(c => c.ConferenceSystemState.Applications).Select(apps => apps.FirstOrDefault(a => a.Selected)?.Type ?? ConferenceSystemType.NONE).FirstAsync().Wait();
            var participantConfTypeChanged = StateStream.Create(c => c.ConferenceSystemState.Applications).Select(apps => apps.FirstOrDefault(a => a.Selected)?.Type ?? ConferenceSystemType.NONE).Subscribe(t => SelectedConferenceSystem.Value = t);
            // Same seed-then-follow pattern for whether the selected system is allowed.
            SelectedConferenceSystemAllowed.Value = StateStream.Create(c => c.ConferenceSystemState.Applications).Select(apps => apps.FirstOrDefault(a => a.Selected)?.Allowed == true).FirstAsync().Wait();
            var sbscribeConferenceSystemAllowed = StateStream.Create(c => c.ConferenceSystemState.Applications).Select(apps => apps.FirstOrDefault(a => a.Selected)?.Allowed == true).Subscribe(v => SelectedConferenceSystemAllowed.Value = v);
            this.VideoConferencesSecondStepChosen.Subscribe(action => mainCommandHandler.VideoConferencesSecondStepChosen(action));
            // Adding participants is possible only while the popup state is CallOut;
            // AddParticipantsToCurrentMeeting branches on this.
            popupCommandHandler.StateStream.Subscribe(popupState => this.CanAddParticipant.Value = popupState.StateValue == PopupEnum.CallOut);
            this.VideoConferencesBackToSecondStep.Subscribe(o => mainCommandHandler.OpenVideoConferenceSecondStep());
            // Opens the add-participants popup seeded with the meeting's attendees; from that popup it sends the invitations.
            this.AddParticipantsToCurrentMeeting.Subscribe(o =>
            {
                // From the CallOut popup the invitations go out; from anywhere else the
                // add-participants popup is opened first.
                if (this.CanAddParticipant.Value)
                    mainCommandHandler.AddParticipantsToCurrentMeeting();
                else
                    mainCommandHandler.OpenAddParticipants();
            });

            // The join handlers call Replace on these values, so they start as empty strings
            // rather than null.
            this.JoinMeetingId.Value = string.Empty;
            this.JoinMeetingPasscode.Value = string.Empty;
            OverridenName = StateStream.Create(c => c.SharedCalendarState).Select(c => c.OverridenUserName ?? string.Empty).ToReactiveProperty();
            UserEmail = StateStream.Create(c => c.SharedCalendarState).Select(c => c.Email ?? string.Empty).ToReactiveProperty();
            UserId = StateStream.Create(c => c.SharedCalendarState).Select(c => c.UserId ?? string.Empty).ToReactiveProperty();
            // True only when an avatar exists with at least one byte; a null avatar gives false.
            HasOverridenUserPicture = StateStream.Create(c => c.SharedCalendarState).Select(c => c.UserAvatar?.Length > 0).ToReactiveProperty();
            OverridenUserPicture = StateStream.Create(c => c.SharedCalendarState).Select(c => ImageHelper.ByteArrayToImageSource(c.UserAvatar, false)).ToReactiveProperty();
            UserCleanUpRunning = StateStream.Create(c => c.WindowsManagementState).Select(c => c.UserCleanUpRunning).ToReactiveProperty();
            SessionCleanUpRunning = StateStream.Create(c => c.WindowsManagementState).Select(c => c.SessionCleanUpRunning).ToReactiveProperty();
            CleanUpTimeout = StateStream.Create(c => c.WindowsManagementState).Select(c => c.CleanUpTimeout).ToReactiveProperty();
            MobileUserConnected = StateStream.Create(c => c.SharedCalendarState).Select(c => c.Connected).ToReactiveProperty();
            // Each change of the profile card flag is sent to the whiteboard without waiting for a
            // response, under a fresh request id; the request key matches the one handled in
            // TryProcessPipeRequestTrigger.
            CanDisplayQrCodeProfile.Subscribe(value => whiteboardInteractionService.SendRequest(new PipeClientRequest() { RequestKey = "SetUserCardVisible", RequestData = value, AttendResponse = false, RequestId = Guid.NewGuid() }));

            // Each storage flag is read synchronously from the first snapshot, then followed by a
            // subscription.
            this.OneDriveIsConnected.Value = StateStream.Create(c => c.OneDriveIsConnected).FirstAsync().Wait();
            StateStream.Create(c => c.OneDriveIsConnected).Subscribe(v => this.OneDriveIsConnected.Value = v);
            this.DropBoxIsConnected.Value = StateStream.Create(c => c.DropBoxIsConnected).FirstAsync().Wait();
            StateStream.Create(c => c.DropBoxIsConnected).Subscribe(v => this.DropBoxIsConnected.Value = v);
            this.GoogleDriveIsConnected.Value = StateStream.Create(c => c.GoogleDriveIsConnected).FirstAsync().Wait();
            StateStream.Create(c => c.GoogleDriveIsConnected).Subscribe(v => this.GoogleDriveIsConnected.Value = v);
            // Kept for the pipe request handling, which reads connection URL and passcode from
            // this stream.
            _whiteboardPipeServerCommandHandler = whiteboardPipeServerCommandHandler;
            _whiteboardPipeServerStream = StateStream.Create(state => state.WhiteboardPipeState);

            WhiteboardSaveWorkspace.Subscribe(o => mainCommandHandler.WhiteboardSaveToWorkspace());
            WhiteboardSaveLocalRecap.Subscribe(o => mainCommandHandler.WhiteboardCreateRecap());
            WhiteboardScreenshot.Subscribe(o =>
            {
                // Screenshot and region capture both start a light meeting before calling the
                // whiteboard service.
                mainCommandHandler.StartLightCurrentMeeting(false);
                whiteboardInteractionService.Screenshot();
            });
            WhiteboardCaptureRegion.Subscribe(o =>
            {
                mainCommandHandler.StartLightCurrentMeeting(false);
                whiteboardInteractionService.CaptureRegion();
            });
            // Whiteboard events are routed to ProcessWhiteboardStateStream, which reacts only to
            // pipe requests.
            StateStream.Create(state => state.WhiteboardState).Subscribe(state => this.ProcessWhiteboardStateStream(state));
        }
        #endregion
    }
}
