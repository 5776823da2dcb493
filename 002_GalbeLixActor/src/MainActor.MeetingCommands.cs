/*
 * Implements the main actor's meeting commands: reading the current state snapshot, pushing
 * changed copies through the state stream, opening and closing popups, and launching or joining
 * video conferences. The participant list in state is shared: OpenAddParticipants seeds it,
 * AddMeetingParticipant grows it, and AddParticipantsToCurrentMeeting adds it to the current
 * meeting. Joining resolves a conference type, builds a join URL and hands it to
 * StartJoinVideoMeeting. AskDeleteMeeting must run before ConfirmDeleteMeeting, because it stores
 * the meeting that the confirmation acts on. The whiteboard commands save a workspace or recap,
 * and WhiteboardExportCompleted ends the meeting after a successful export.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using Galvitia.Microsoft;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using Newtonsoft.Json.Converters;
using Galvitia.Google;
using Galvitia.VC.Webex;
using System.Windows;


namespace GalbeLix.Actor
{
    public partial class MainActor : IMainCommandHandler
    {
        #region Commands

        /// <summary>
        /// Returns true only when this call starts a conference launch. The request flag is pushed
        /// before launching, so a second call sees it set and returns false. The personal meeting
        /// is preferred over the room meeting, and a meeting without an online type launches
        /// nothing.
        /// </summary>
        public bool EnsureStartVcAfterJoin()
        {
            if (DataProvider.StartVcAfterJoin)
            {
                if (!StateStream.Value.StartVcAfterJoinRequested)
                {
                    var state = StateStream.Value.With(startVcAfterJoinRequested: true);
                    _stateStream.OnNext(state);
                    var meetingToLaunch = state.ScreenState.CurrentPersonalMeeting.ValueOr(state.ScreenState.CurrentRoomMeeting.ValueOr((MeetingState)null));
                    if (meetingToLaunch != null && meetingToLaunch.OnlineMeetingType != ConferenceSystemType.None)
                    {
                        state.With(screenState: state.ScreenState.With(showVideoConferenceJoinButton: true));
                        LaunchVideoConference(state.ConferenceSystemState.Applications, meetingToLaunch, (id, url) => VideoMeetingLaunched(this, new LaunchedMeetingData { Id = id, Url = url, ConferenceSystem = meetingToLaunch.OnlineMeetingType }));
                        return true;
                    }
                }
            }
            return false;
        }

        public void CheckoutCurrentPersonalMeeting()
        {
            // Only personal bookings are checked out; room meetings are left running.
            if (_stateStream.Value.ScreenState.GetCurrentMeeting()?.AppointmentType == AppointmentType.PersonalBooking)
            {
                TerminateCurrentMeeting(false);
            }
        }

        public bool SetupVideoConferenceSearchParticipants(ConferenceSystemType type)
        {
            // MicrosoftTeams, Zoom, Webex and GoogleMeet get a participant search delegate; any
            // other type clears the search with null and makes the method return false.
            var hasParticipantSearch = true;

            switch (type)
            {
                case ConferenceSystemType.MicrosoftTeams:
                    SearchSuggestionProvider.Default.SetupThirdPartySearch(search => _calendarSharingService.SearchTeamsParticipant(search), type);
                    break;
                case ConferenceSystemType.Zoom:
                    SearchSuggestionProvider.Default.SetupThirdPartySearch(search => _calendarSharingService.SearchZoomParticipant(search), type);
                    break;
                case ConferenceSystemType.Webex:
                    SearchSuggestionProvider.Default.SetupThirdPartySearch(search => _calendarSharingService.SearchWebexParticipant(search), type);
                    break;
                case ConferenceSystemType.GoogleMeet:
                    SearchSuggestionProvider.Default.SetupThirdPartySearch(search => _calendarSharingService.SearchGoogleMeetParticipant(search), type);
                    break;
                default:
                    SearchSuggestionProvider.Default.SetupThirdPartySearch(null, type);
                    hasParticipantSearch = false;
                    break;
            }

            // None is never recorded as the selected conference system, so the previous selection
            // stays in place.
            if (type != ConferenceSystemType.None)
            {
                _conferenceManagerCommandHandler.SetSelected(type);
            }

            return hasParticipantSearch;
        }

        public bool IsOpenSearchParticipantsOpen()
        {
            return _popupCommandHandler.CurrentPopup().Key is PopupEnum.OpenSearchParticipantsAndJoin or PopupEnum.OpenSearchParticipantsSecondStep;
        }

        public void OpenVideoConferenceSecondStep()
        {
            ClearVideoConferenceSearchParticipants();

            _popupCommandHandler.OpenPopup(PopupEnum.OpenSearchParticipantsSecondStep);
        }

        public void OpenVideoConferenceParticipantsOrJoin()
        {
            ClearVideoConferenceSearchParticipants();

            _popupCommandHandler.OpenPopup(PopupEnum.OpenSearchParticipantsAndJoin);
        }

        public void OpenAddParticipants()
        {
            // The participant list is seeded from the current meeting's attendees, or left empty
            // when there is no current meeting, before the search popup opens.
            var meeting = StateStream.Value.ScreenState.GetCurrentMeeting();
            _stateStream.OnNext(
                _stateStream.Value.With(meetingParticipants:
                    meeting?.Attendees.Select(a => new SearchUserData { Id = a.Id, DisplayName = a.Name, Email = a.Email })
                    ?? Enumerable.Empty<SearchUserData>()));

            _popupCommandHandler.OpenPopup(PopupEnum.OpenSearch, "Search");
        }

        public void JoinVideoMeeting(string joinId, string joinPassword, ConferenceSystemType? conferenceSystem = null)
        {
            // A blank join id makes the method return at once, so no URL is built.
            if (string.IsNullOrWhiteSpace(joinId)) return;

            var url = string.Empty;
            var thirdPartyApplication = _stateStream.Value.ConferenceSystemState.Applications
                .FirstOrDefault(a => a.Selected);
            // The type is taken from the explicit argument first, then from the selected
            // application, and otherwise is None. None, or any type without a case below, leaves
            // the URL empty, so nothing is launched.
            var type = conferenceSystem ?? thirdPartyApplication?.Type ?? ConferenceSystemType.None;

            switch (type)
            {
                case ConferenceSystemType.GoogleMeet:
                    url = $"https://meet.google.com/{joinId}";
                    break;
                case ConferenceSystemType.MicrosoftTeams:
                    url =
                        $"https://teams.microsoft.com/meet/{joinId}?launchAgent=marketing_join&laentry=hero&p={joinPassword}&anon=true&launchAgent=marketing_join&type=meet&directDl=true&msLaunch=true&enableMobilePage=true&suppressPrompt=true&fqdn=teams.microsoft.com";
                    break;
                case ConferenceSystemType.Zoom:
                    // The pwd parameter is added only when the password is not blank; for example,
                    // id 123 with no password gives confno=123&zc=0.
                    if (!string.IsNullOrWhiteSpace(joinPassword))
                    {
                        url = $"vzoommtg://zoom.us/join?confno={joinId}&pwd={joinPassword}&zc=0";
                    }
                    else
                    {
                        url = $"vzoommtg://zoom.us/join?confno={joinId}&zc=0";
                    }
                    break;
                case ConferenceSystemType.Webex:
                    url = Task.Run(() => _webexManager.GenerateAppUrlAsync(joinId, DataProvider.RoomName, joinPassword)).Result;
                    break;
            }

            if (!string.IsNullOrWhiteSpace(url))
            {
                StartJoinVideoMeeting(type, url);
            }
        }

        public void StartJoinVideoMeeting(ConferenceSystemType type = ConferenceSystemType.None, string meetingUrl = null)
        {
            // Popups are closed before the launch, and the selected type is resolved through the
            // conference manager, which receives the requested type.
            _popupCommandHandler.ClosePopups();
            type = _conferenceManagerCommandHandler.GetSelected(type);

            LaunchVideoMeeting(_conferenceManagerCommandHandler.GetApplications(), type, meetingUrl);

            // The search participants are cleared after the launch, so the next search popup
            // starts empty.
            ClearVideoConferenceSearchParticipants();
        }

        public void AddParticipantsToCurrentMeeting()
        {
            _popupCommandHandler.ClosePopups();

            var currentMeeting = StateStream.Value.ScreenState.GetCurrentMeeting();
            // Existing attendees are matched by Id. For example, with attendees a and b and chosen
            // participants b and c, only c is added and mailed.
            var participantsOnMeeting = currentMeeting?.Attendees.Select(a => a.Id) ?? Enumerable.Empty<string>();
            var participants = StateStream.Value.MeetingParticipants
                .Select(p => new AttendeeState(p.Id, p.DisplayName, p.Email))
                .Where(a => !participantsOnMeeting.Contains(a.Id)).ToList();

            AddParticipantsAndSendMail(participants);

            ClearVideoConferenceSearchParticipants();
        }

        public void CancelExtendCurrentMeeting()
        {
            // Sets HasExtendChecked to true and MustCheckExtend to false on the current meeting.
            // It then asks the whiteboard side, without force and without waiting for a response,
            // to close its expiration popup.
            UpdateCurrentMeeting(current => current.WithFlag("HasExtendChecked", true).WithFlag("MustCheckExtend", false));
            ClosePopups();
            _whiteboardInteractionService.SendRequest(new PipeClientRequest { RequestKey = "CloseMeetingExpirationPopUp", RequestData = new { forceClose = false }, AttendResponse = false, RequestId = Guid.NewGuid() });
        }

        public void DisplayPassiveMonitorUsage()
        {
            // Toggles the usage popup: calling this while it is shown closes all popups instead of
            // reopening it.
            if (_popupCommandHandler.CurrentPopup().Key == PopupEnum.PassiveMonitorUsage)
            {
                _popupCommandHandler.ClosePopups();
                return;
            }
            _popupCommandHandler.OpenPopup(PopupEnum.PassiveMonitorUsage);
        }

        public void AddMeetingParticipant(SearchUserData user)
        {
            var participants = _stateStream.Value.MeetingParticipants.ToList();
            // Duplicates are detected by Id, so a user whose Id is already in the list is ignored;
            // a null user is ignored too.
            if (user != null && participants.Any(u => u.Id == user.Id) == false)
            {
                user.CanRemove = true;
                // The removal handler reads the participant list at the time of removal, not the
                // list captured here, so users added later are kept.
                user.RemoveItem.Subscribe(remUser =>
                {
                    var remainingParticipants = _stateStream.Value.MeetingParticipants.ToList();
                    remainingParticipants.Remove(remUser);
                    _stateStream.OnNext(_stateStream.Value.With(meetingParticipants: remainingParticipants));
                });
                // A new participant goes to the front of the list, so the most recent addition is
                // shown first.
                participants.Insert(0, user);
                _stateStream.OnNext(_stateStream.Value.With(meetingParticipants: participants));
            }
        }

        public void VideoConferencesSecondStepChosen(string action)
        {
            ClearVideoConferenceSearchParticipants();

            _popupCommandHandler.OpenPopup(PopupEnum.OpenSearchParticipantsAndJoin, action);
        }

        public ConferenceSystemType GetCurrentVideoMeetingType()
        {
            // The type starts as the first allowed application's type, or None when no application
            // is allowed. Unlike JoinVideoMeeting, this looks at Allowed rather than Selected.
            var type = ConferenceSystemType.None;

            var thirdPartyApplication = _stateStream.Value.ConferenceSystemState.Applications
                .FirstOrDefault(c => c.Allowed);
            if (thirdPartyApplication != null)
            {
                type = thirdPartyApplication.Type;
            }

            //retrieve the type of current or next meeting
            if (DataProvider.IsStandaloneCalendar && !_stateStream.Value.ScreenState.CurrentPersonalMeeting.HasValue)
            {
                // In a standalone calendar with no personal meeting, the light meeting type wins
                // even over an allowed application.
                type = _stateStream.Value.ScreenState.LightMeetingConfereceType;
            }
            else
            {
                var currentMeeting = _stateStream.Value.ScreenState.CurrentPersonalMeeting.ValueOr(
                                          _stateStream.Value.ScreenState.CurrentRoomMeeting.ValueOr((MeetingState)null));
                // A meeting's online type replaces the application's type only when it is not
                // None.
                if (currentMeeting != null && currentMeeting.OnlineMeetingType != ConferenceSystemType.None)
                {
                    type = currentMeeting.OnlineMeetingType;
                }
            }

            return type;
        }

        public void WhiteboardSaveToWorkspace()
        {
            SetTaskbarAfterWhiteboard();
            AskLeaveMeetingChangeBusy(true);
            var currentMeeting = _stateStream.Value.ScreenState.GetCurrentMeeting();
            var title = currentMeeting?.Title;
            // The date and hour use the selected culture's short date and short time formats. With
            // no current meeting, the title, date and hour are all null and the folder name
            // becomes " -  ".
            var date = currentMeeting?.TimeSlot.StartDate.ToString("d", LocalizationState.SelectedCulture);
            var hour = currentMeeting?.TimeSlot.StartDate.ToString("t", LocalizationState.SelectedCulture);
            var folderForSave = $"{title} - {date} {hour}";
            _whiteboardInteractionService.SaveToWorkspace(folderForSave);
        }

        public void WhiteboardCreateRecap()
        {
            SetTaskbarAfterWhiteboard();
            AskLeaveMeetingChangeBusy(true);
            var currentMeeting = _stateStream.Value.ScreenState.GetCurrentMeeting();
            _whiteboardInteractionService.CreateRecap(currentMeeting?.AttendeesEmail);
        }

        public void AskDeleteMeeting(MeetingState state)
        {
            // Stored for ConfirmDeleteMeeting, which deletes the meeting that was asked about
            // last.
            _askDeleteMeetingState = state;
            _popupCommandHandler.OpenPopup(PopupEnum.ConfirmDeleteMeeting);
        }

        public void ConfirmDeleteMeeting()
        {
            // Personal bookings are not terminated here, but the popups are still closed.
            if (_askDeleteMeetingState.AppointmentType != AppointmentType.PersonalBooking)
            {
                _roomCalendarCommandHandler.TerminateMeeting(_askDeleteMeetingState, false, true);
            }

            ClosePopups();
        }

        public void WhiteboardExportCompleted(bool success)
        {
            // A successful export ends the meeting. A failed export releases the busy state and
            // clears the disconnect flag, so the disconnect below runs only after a success.
            if (success)
            {
                TerminateCurrentMeeting();
            }
            else
            {
                AskLeaveMeetingChangeBusy(false);
                _disconnectAfterSaving = false;
            }

            if (_disconnectAfterSaving)
            {
                // The flag is reset after disconnecting, so users are disconnected only once per
                // request.
                _whiteboardInteractionService.DisconnectAllPodUsers();
                _disconnectAfterSaving = false;
            }
        }

        #endregion Commands
    }
}
