/*
 * Implements the main actor's room commands: returning to the home screen, driving whichever
 * video-conference client is active, launching the whiteboard, checking in, extending or ending
 * meetings, and starting instant meetings. Current state is read from `_stateStream.Value`, and
 * every change is published as a new state through `OnNext`, built with `With` or
 * `UpdateScreenState`. Conference actions go through per-platform automation singletons, chosen by
 * `GetCurrentVideoMeetingType` or `GetCurrentVideoConferenceData`. Starting and checking in first
 * call `KillAllSessionProcessCloseRequested`. Ending a meeting finishes with `LaunchHome`.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Newtonsoft.Json;
using Galvitia.Core;
using Galvitia.Service;
using Galvitia.Service.Automation;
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
using File = System.IO.File;
using Thread = System.Threading.Thread;
using Timer = System.Timers.Timer;

namespace GalbeLix.Actor
{
    public partial class MainActor : IMainCommandHandler
    {
        #region IMainCommandHandler implementation

        /// <summary>
        /// Brings the room back to its home screen: minimizes windows when allowed, hides the
        /// whiteboard, and resets the `eventMeetingHandledWhenStarted` flag in the screen state to
        /// false. `TerminateCurrentMeeting` calls it as its last step.
        /// </summary>
        public void LaunchHome()
        {
            // When `_ingoingVideoMeetingLocked` is set, windows are left as they are; the
            // whiteboard is still hidden and the state is still updated.
            if (!_ingoingVideoMeetingLocked) _systemResourceService.MinimizeAllWindows();
            _whiteboardInteractionService.ShowWhiteboard(false);
            _stateStream.OnNext(UpdateScreenState(_stateStream.Value, s => s.With(eventMeetingHandledWhenStarted: false)));
        }

        public void LaunchHdmiPresentation()
        {
            // The four configuration values from `DataProvider` are passed straight through; this
            // method publishes no state change.
            _systemResourceService.ToggleHdmiCamera(DataProvider.WiredHdmiMonitorEnabled, DataProvider.WiredHdmiVideoModel, DataProvider.WiredHdmiAudioModel, DataProvider.WiredHdmiFullscreenEnabled);
        }

        /// <summary>
        /// The checks run in priority order, so a launched video meeting wins. With
        /// `VideoMeetingLaunched` and `HasCurrentMeeting` both true, the result is
        /// "VideoMeetingRunning".
        /// </summary>
        public string GetSessionState()
        {
            if (_stateStream.Value.VideoMeetingLaunched)
                return "VideoMeetingRunning";
            if (_stateStream.Value.ScreenState.HasCurrentMeeting || _stateStream.Value.ScreenState.IsLightMeetingStarted)
                return "HasCurrentMeeting";
            return "Free";
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or see its exceptions; the catch
        /// block is the only error handling. A type not listed, such as None, matches no case and
        /// nothing happens.
        /// </summary>
        public async void VideoConferenceToggleCamera()
        {
            try
            {
                // The meeting type is read once per call. Each press runs on a thread-pool thread
                // through `Task.Run`, and the await rethrows any automation exception into the
                // catch below.
                switch (GetCurrentVideoMeetingType())
                {
                    case ConferenceSystemType.Teams:
                        await Task.Run(() => { TeamsAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.Zoom:
                        await Task.Run(() => { ZoomAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.GoogleMeet:
                        await Task.Run(() => { GoogleMeetAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.Webex:
                        await Task.Run(() => { WebexAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.GoToMeeting:
                        await Task.Run(() => { GoToMeetingAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.Dialpad:
                        await Task.Run(() => { DialpadAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.RingCentral:
                        await Task.Run(() => { RingCentralAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.AmazonChime:
                        await Task.Run(() => { AmazonChimeAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.Skype:
                        await Task.Run(() => { SkypeAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.Zoho:
                        await Task.Run(() => { ZohoAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.Whereby:
                        await Task.Run(() => { WherebyAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;

                    case ConferenceSystemType.TrueConf:
                        await Task.Run(() => { TrueConfAutomation.Default.PressCameraButton(); }).ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, nameof(VideoConferenceToggleCamera));
            }
        }

        /// <summary>
        /// Only Teams has a recording toggle here; for every other platform, or no meeting, the
        /// call does nothing.
        /// </summary>
        public async void VideoConferenceToggleRecording()
        {
            try
            {
                if (GetCurrentVideoMeetingType() == ConferenceSystemType.Teams)
                    await Task.Run(() => { TeamsAutomation.Default.PressRecordingButton(); }).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Error(e, nameof(VideoConferenceToggleRecording));
            }
        }

        /// <summary>
        /// Pairs the active platform with the live share status from that platform's
        /// `IsShareRunning`, which is called synchronously on the caller's thread. The default
        /// branch covers None and any unlisted value, reporting None with sharing false.
        /// </summary>
        public VideoConferenceData GetCurrentVideoConferenceData()
        {
            switch (GetCurrentVideoMeetingType())
            {
                case ConferenceSystemType.Teams:
                    return new VideoConferenceData(ConferenceSystemType.Teams, TeamsAutomation.Default.IsShareRunning());
                case ConferenceSystemType.Zoom:
                    return new VideoConferenceData(ConferenceSystemType.Zoom, ZoomAutomation.Default.IsShareRunning());
                case ConferenceSystemType.GoogleMeet:
                    return new VideoConferenceData(ConferenceSystemType.GoogleMeet, GoogleMeetAutomation.Default.IsShareRunning());
                case ConferenceSystemType.Webex:
                    return new VideoConferenceData(ConferenceSystemType.Webex, WebexAutomation.Default.IsShareRunning());
                case ConferenceSystemType.GoToMeeting:
                    return new VideoConferenceData(ConferenceSystemType.GoToMeeting, GoToMeetingAutomation.Default.IsShareRunning());
                case ConferenceSystemType.Dialpad:
                    return new VideoConferenceData(ConferenceSystemType.Dialpad, DialpadAutomation.Default.IsShareRunning());
                case ConferenceSystemType.RingCentral:
                    return new VideoConferenceData(ConferenceSystemType.RingCentral, RingCentralAutomation.Default.IsShareRunning());
                case ConferenceSystemType.AmazonChime:
                    return new VideoConferenceData(ConferenceSystemType.AmazonChime, AmazonChimeAutomation.Default.IsShareRunning());
                case ConferenceSystemType.Skype:
                    return new VideoConferenceData(ConferenceSystemType.Skype, SkypeAutomation.Default.IsShareRunning());
                case ConferenceSystemType.Zoho:
                    return new VideoConferenceData(ConferenceSystemType.Zoho, ZohoAutomation.Default.IsShareRunning());
                case ConferenceSystemType.Whereby:
                    return new VideoConferenceData(ConferenceSystemType.Whereby, WherebyAutomation.Default.IsShareRunning());
                case ConferenceSystemType.TrueConf:
                    return new VideoConferenceData(ConferenceSystemType.TrueConf, TrueConfAutomation.Default.IsShareRunning());
                default:
                    return new VideoConferenceData(ConferenceSystemType.None, false);
            }
        }

        /// <summary>
        /// `monitorIndex` defaults to 1; zero or a negative value means "use the first screen that
        /// is not HDMI". The share is requested on a thread-pool thread, and failures are only
        /// logged because the method is async void.
        /// </summary>
        public async void VideoConferenceShare(bool activate, int monitorIndex = 1)
        {
            try
            {
                // Example: with index 0 and screens [Hdmi index 2, Monitor index 3], the index
                // becomes 3. If every screen is HDMI, or the list is empty, the `??` keeps the
                // original 0 or negative value, and that value is passed on.
                if (monitorIndex <= 0)
                    monitorIndex = DataProvider.ScreenDefinitions.Where(sd => sd.ScreenType != ScreenDefinitionType.Hdmi).FirstOrDefault(s => s.ScreenType != ScreenDefinitionType.Hdmi)?.Index ?? monitorIndex;
                // The platform here comes from `GetCurrentVideoConferenceData`, which also queries
                // that platform's share status before any button is pressed.
                // `OnShareScrenComplete` is handed to each automation as its completion callback.
                switch (GetCurrentVideoConferenceData().Type)
                {
                    case ConferenceSystemType.Teams:
                        await Task.Run(() => { TeamsAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.Zoom:
                        await Task.Run(() => { ZoomAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.Webex:
                        await Task.Run(() => { WebexAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.GoogleMeet:
                        await Task.Run(() => { GoogleMeetAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.GoToMeeting:
                        await Task.Run(() => { GoToMeetingAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.Dialpad:
                        await Task.Run(() => { DialpadAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.RingCentral:
                        await Task.Run(() => { RingCentralAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.AmazonChime:
                        await Task.Run(() => { AmazonChimeAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.Skype:
                        await Task.Run(() => { SkypeAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.Zoho:
                        await Task.Run(() => { ZohoAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.Whereby:
                        await Task.Run(() => { WherebyAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;

                    case ConferenceSystemType.TrueConf:
                        await Task.Run(() => { TrueConfAutomation.Default.PressShareButton(activate, monitorIndex, OnShareScrenComplete); });
                        break;
                }
            }
            catch (Exception e)
            {
                // The log entry records whether the share was being turned on or off.
                Logger.Error(e, $"{nameof(VideoConferenceShare)}({activate})");
            }
        }

        public void OpenSettings()
        {
            // The null-conditional invoke makes this a no-op when nothing subscribes to
            // `OpenSettingsRaised`.
            OpenSettingsRaised?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Always minimizes all windows, even when `LaunchHome` would skip that step. For a room or
        /// personal origin holding a meeting with a whiteboard, it connects to that meeting's
        /// whiteboard server; in every other case it shows the whiteboard directly. It then reports
        /// a whiteboard-started statistic.
        /// </summary>
        public void LaunchWhiteboard(LaunchWhiteboardState origin)
        {
            _systemResourceService.MinimizeAllWindows();
            bool launched = false;
            string meetingId = string.Empty;
            switch (origin)
            {
                case LaunchWhiteboardState.RoomMeeting:
                    // `MatchSome` runs only when the option holds a meeting. With no meeting,
                    // `launched` stays false and `meetingId` stays empty.
                    StateStream.Value.ScreenState.CurrentRoomMeeting.MatchSome(m =>
                    {
                        // The meeting id is captured even when `HasWhiteBoard` is false, so the
                        // statistic still refers to this meeting.
                        meetingId = m.WhiteboardSharedMeetingId;
                        if (m.HasWhiteBoard)
                        {
                            _whiteboardInteractionService.ConnectToServer(m.AuthorizationServerUrl, m.WhiteboardSharedMeetingId, m.Pin, m.ModeratorPin);
                            launched = true;
                        }
                    });
                    break;

                case LaunchWhiteboardState.PersonalMeeting:
                    StateStream.Value.ScreenState.CurrentPersonalMeeting.MatchSome(m =>
                    {
                        meetingId = m.WhiteboardSharedMeetingId;
                        if (m.HasWhiteBoard)
                        {
                            _whiteboardInteractionService.ConnectToServer(m.AuthorizationServerUrl, m.WhiteboardSharedMeetingId, m.Pin, m.ModeratorPin);
                            launched = true;
                        }
                    });
                    break;
            }

            // Any origin other than the two handled above also reaches this line with `launched`
            // false.
            if (!launched) _whiteboardInteractionService.ShowWhiteboard(true);
            // An empty or whitespace id falls back to the light meeting id, which covers instant
            // meetings started by `StartLightCurrentMeeting`.
            if (string.IsNullOrWhiteSpace(meetingId))
            {
                meetingId = _stateStream.Value.ScreenState.LightMeetingId;
            }

            // The send is started and not awaited, and its result is discarded; a failure inside
            // it does not reach the caller.
            Task.Run(async () => { return await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage(IntProtocolMessage.StatsWhiteboardStarted, new { MeetingId = meetingId, OccurenceDate = DateTimeOffset.Now })); });
        }

        public void ClosePopups()
        {
            _popupCommandHandler.ClosePopups();
        }

        /// <summary>
        /// Checks in the given meeting. When the screen has no current meeting, it checks in at
        /// once. For an instant meeting it also tries to stretch the current room meeting to the
        /// instant meeting's end. For any other appointment type it only checks in when the current
        /// meeting has no check-in yet.
        /// </summary>
        public void CheckIn(MeetingState meeting)
        {
            _systemResourceService.KillAllSessionProcessCloseRequested();
            // The people-count helper receives the meeting id before any check-in happens.
            if (DataProvider.PeopleCountEnabled)
                PeopleCountHelper.Instance.MeetingId = meeting.Id;
            var currentMeeting = _stateStream.Value.ScreenState.GetCurrentMeeting();
            if (currentMeeting == null)
            {
                ForceCheckin(meeting);
                return;
            }

            if (meeting.AppointmentType == AppointmentType.Instant)
            {
                // It is the passed `meeting` that gets checked in, based on the current meeting's
                // `HasCheckin` flag.
                if (!currentMeeting.HasCheckin)
                {
                    ForceCheckin(meeting);
                }

                var roomMeeting = _stateStream.Value.ScreenState.CurrentRoomMeeting;
                var nextRoom = _stateStream.Value.ScreenState.NextRoomMeeting;
                // The none branch is intentionally empty: with no current room meeting, nothing is
                // extended.
                roomMeeting.Match(c =>
                {
                    // Example: the current room meeting ends at 10:30 and the instant meeting ends
                    // at 10:45, so `missingMinutes` is 15. A gap under one minute extends nothing.
                    double missingMinutes = (meeting.TimeSlot.EndDate - c.TimeSlot.EndDate).TotalMinutes;
                    if (missingMinutes >= 1)
                    {
                        nextRoom.Match(d =>
                        {
                            // If the next meeting starts at 11:00, the 30-minute gap is greater
                            // than 15, so the meeting is extended by 15. If it starts at 10:40,
                            // the 10-minute gap is too short and nothing changes. The int cast
                            // truncates, so 15.9 minutes extends by 15.
                            if ((d.TimeSlot.StartDate - c.TimeSlot.EndDate).TotalMinutes > missingMinutes)
                            {
                                _roomCalendarCommandHandler.ExtendMeeting(c, (int)missingMinutes);
                            }
                            // else the free room is too short to extend the meeting
                        }, () =>
                            {
                                // With no next room meeting, the free time is unbounded and the
                                // extension is always requested.
                                _roomCalendarCommandHandler.ExtendMeeting(c, (int)missingMinutes);
                            }
                        );
                    }
                }, () =>
                {
                }
                );
            }
            else
            {
                if (!currentMeeting.HasCheckin)
                {
                    ForceCheckin(meeting);
                }
            }
        }

        public void ExtendCurrentMeeting(MeetingState meeting, int minutes)
        {
            // Stopping the countdown first means a later `GetExtendCurrentMeetingCountdown` call
            // restarts it from the full timeout.
            _timerExtendCountdown.Stop();
            _roomCalendarCommandHandler.ExtendMeeting(meeting, minutes);
            // Asks the whiteboard side to close its expiration popup, using a fresh `RequestId`
            // and `AttendResponse` false.
            _whiteboardInteractionService.SendRequest(new PipeClientRequest
            { RequestKey = IntProtocolMessage.CloseMeetingExpirationPopUp, RequestData = new { close = true }, AttendResponse = false, RequestId = Guid.NewGuid() });
        }

        /// <summary>
        /// Returns 0 when meeting extension is disabled. Otherwise it starts the countdown on the
        /// first call. While `_timerExtendCountdown` is enabled, later calls return the stored
        /// remaining time without resetting it.
        /// </summary>
        public int GetExtendCurrentMeetingCountdown()
        {
            if (!DataProvider.AllowMeetingExtension)
                return 0;
            if (!_timerExtendCountdown.Enabled)
            {
                // Example: with `NotifyEndMeetingTimeout` at 60, the countdown and end date are
                // set 60 seconds ahead, and this call returns 60.
                _extendCountdown = TimeSpan.FromSeconds(DataProvider.NotifyEndMeetingTimeout);
                _countdownEndDate = DateTime.Now.AddSeconds(DataProvider.NotifyEndMeetingTimeout);
                _timerExtendCountdown.Start();
            }

            // The cast truncates fractional seconds, so 59.8 seconds remaining is reported as 59.
            return (int)_extendCountdown.TotalSeconds;
        }

        public void AskLeaveMeeting()
        {
            // The whiteboard state arrives through a callback, so the leave popup opens only when
            // that callback runs, not before this method returns.
            _whiteboardInteractionService.GetCurrentWhiteboardState((WhiteboardMeetingState state) =>
            {
                // `CanSave` is kept as `InitialCanSave` before it may be forced off, so the
                // original value survives.
                state.InitialCanSave = state.CanSave;
                state.IsBusy = false;
                // A connected user without a user id cannot save the whiteboard from the leave
                // popup.
                if (_isUserConnected && string.IsNullOrEmpty(_connectedUserId))
                {
                    state.CanSave = false;
                }
                _popupCommandHandler.OpenPopup(PopupEnum.LeaveSession, state);
            });
        }

        /// <summary>
        /// Updates the busy flag only when the leave-session popup is open and carries a
        /// `WhiteboardMeetingState`. Reopening it with the same object refreshes the popup; in any
        /// other popup state the call does nothing.
        /// </summary>
        public void AskLeaveMeetingChangeBusy(bool isBusy)
        {
            var popup = _popupCommandHandler.CurrentPopup();
            if (popup.Key == PopupEnum.LeaveSession && popup.Value is WhiteboardMeetingState leaveState)
            {
                leaveState.IsBusy = isBusy;
                _popupCommandHandler.OpenPopup(PopupEnum.LeaveSession, leaveState);
            }
        }

        /// <summary>
        /// Ends the meeting in a fixed order: clear conference selection, close popups, end the
        /// meeting, dismiss toasts, optionally close the HDMI camera, then return home.
        /// </summary>
        public void TerminateCurrentMeeting(bool? removeFromCalendar = null)
        {
            _conferenceManagerCommandHandler.UnselectAll();
            _popupCommandHandler.ClosePopups();
            // A light meeting is ended locally; `removeFromCalendar` reaches only the online path.
            if (_stateStream.Value.ScreenState.IsLightMeetingStarted)
            {
                EndLocalCurrentMeeting();
            }
            else
            {
                EndOnlineCurrentMeeting(removeFromCalendar);
            }

            _toastCommandHandler.PopDismissed();
            // The HDMI camera stays open when the wired HDMI monitor is enabled.
            if (!DataProvider.WiredHdmiMonitorEnabled)
            {
                _systemResourceService.CloseHdmiCamera();
            }

            LaunchHome();
        }

        public void HealthCheckToggleExpand()
        {
            // Flips `HealthCheckIsExpanded` by publishing a new state copy; it leaves all other
            // fields unchanged.
            _stateStream.OnNext(_stateStream.Value.With(
                screenState: _stateStream.Value.ScreenState.With(healthCheckIsExpanded: !_stateStream.Value.ScreenState.HealthCheckIsExpanded)));
        }

        /// <summary>
        /// Books a calendar meeting only when none is current. Unless `whiteboardSharedConnection`
        /// is set, it then starts or creates the whiteboard session, and does so even when a
        /// meeting already existed.
        /// </summary>
        public void CreateRoomFakeMeeting(bool whiteboardSharedConnection = false)
        {
            if (!StateStream.Value.ScreenState.HasCurrentMeeting)
            {
                // Example: at 10:00 with a default duration of 30, the requested end of 10:30 is
                // passed through `GetAvailableEndDate` before booking.
                var endMeeting = DateTime.Now.AddMinutes(DataProvider.InstantMeetingDefaultDuration);
                _roomCalendarCommandHandler.CreateMeeting(DateTime.Now, GetAvailableEndDate(endMeeting));
            }

            if (!whiteboardSharedConnection)
                _whiteboardInteractionService.StartOrCreateMeeting(VersionPropertiesDefinition.Instance.ReservationInstantString, StateStream.Value.VideoMeetingLaunched, GalbeLix.Service.DataProvider.ScreenDefinitions);
        }

        /// <summary>
        /// AlwaysStart allows a start at once, and so does an ongoing meeting. Otherwise a start is
        /// blocked only when the mode is OngoingCheck and `_canStartInstantMeeting` is false.
        /// </summary>
        public bool CanStartMeeting()
        {
            if (DataProvider.StartInstantMode == StartInstantMode.AlwaysStart)
            {
                return true;
            }

            if (StateStream.Value.ScreenState.HasCurrentMeeting || StateStream.Value.ScreenState.IsLightMeetingStarted)
            {
                return true;
            }

            return DataProvider.StartInstantMode != StartInstantMode.OngoingCheck || _canStartInstantMeeting;
        }

        /// <summary>
        /// Returns false, and does nothing, when a meeting is already running. Otherwise it clears
        /// close-requested processes and starts either a local meeting (standalone calendar) or a
        /// calendar booking, then returns true.
        /// </summary>
        public bool StartLightCurrentMeeting(bool whiteboardSharedConnection = false)
        {
            if (StateStream.Value.ScreenState.HasCurrentMeeting || StateStream.Value.ScreenState.IsLightMeetingStarted)
            {
                return false;
            }

            _systemResourceService.KillAllSessionProcessCloseRequested();
            if (DataProvider.IsStandaloneCalendar)
            {
                // The "N" format gives 32 hex digits without hyphens after the "LOCAL_" prefix.
                string localMeetingId = "LOCAL_" + Guid.NewGuid().ToString("N");
                // Once this state is published, `GetSessionState` reports "HasCurrentMeeting", and
                // a second call to this method returns false.
                _stateStream.OnNext(UpdateScreenState(_stateStream.Value, s => s.With(lightMeetingStarted: true, checkInDate: DateTime.Now, lightMeetingId: localMeetingId)));
                if (DataProvider.PeopleCountEnabled)
                    PeopleCountHelper.Instance.MeetingId = localMeetingId; // We want MeetId before Checkin

                // The statistic marks the meeting as available and attended, with every date set
                // to now; it is sent without being awaited.
                Task.Run(async () => { return await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage(IntProtocolMessage.StatsMeetingStarted, new { MeetingId = localMeetingId, OccurenceDate = DateTimeOffset.Now, ScheduledDate = DateTimeOffset.Now, CheckInDate = DateTimeOffset.Now, Organizer = VersionPropertiesDefinition.Instance.ReservationInstantString, IsStartedAsReservationHomePage = 0, IsAvailable = 1, IsAttended = 1 })); });
                if (!whiteboardSharedConnection)
                    _whiteboardInteractionService.StartOrCreateMeeting(VersionPropertiesDefinition.Instance.ReservationInstantString, StateStream.Value.VideoMeetingLaunched, GalbeLix.Service.DataProvider.ScreenDefinitions);
            }
            else
                CreateRoomFakeMeeting(whiteboardSharedConnection);

            return true;
        }

        #endregion IMainCommandHandler implementation
    }
}
