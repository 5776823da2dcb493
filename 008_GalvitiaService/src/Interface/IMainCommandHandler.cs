/*
 * Main command surface behind the room interface. It covers the meeting lifecycle: check-in, light
 * start, extend with countdown and cancel, terminate, leave, checkout, and delete through an
 * ask-then-confirm pair. It also covers whiteboard launch, save and recap, video-conference setup,
 * search, join, camera, share and recording, participant addition, settings and configuration
 * keys. Two events report that an extension period elapsed and that settings should open.
 */
using Galvitia.Service.Data;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using System.Collections.Generic;

namespace Galvitia.Service.Interface
{
    public interface IMainCommandHandler
    {
        event System.EventHandler ExtendTimeElapsed;
        event System.EventHandler OpenSettingsRaised;
        void CheckIn(MeetingState meeting);
        void ClosePopups();
        void ExtendCurrentMeeting(MeetingState meeting, int minutes);
        int GetExtendCurrentMeetingCountdown();
        void HealthCheckToggleExpand();
        void LaunchWhiteboard(LaunchWhiteboardState origin);
        void LaunchHome();
        void OpenSettings();
        /// <summary>
        /// The nullable flag gives three cases: true, false, or null when the caller omits it.
        /// </summary>
        void TerminateCurrentMeeting(bool? removeFromCalendar = null);
        void AskLeaveMeeting();
        /// <summary>
        /// Takes a busy flag for the pending leave request.
        /// </summary>
        void AskLeaveMeetingChangeBusy(bool isBusy);
        void SetConfigurationKey(string key, string value);
        bool CanStartMeeting();
        bool StartLightCurrentMeeting(bool whiteboardSharedConnection = false);
        void CheckoutCurrentPersonalMeeting();
        void CancelExtendCurrentMeeting();
        void DisplayPassiveMonitorUsage();
        void AddMeetingParticipant(SearchUserData user);
        void VideoConferencesSecondStepChosen(string action);
        bool SetupVideoConferenceSearchParticipants(ConferenceSystemType type);
        bool IsOpenSearchParticipantsOpen();
        void OpenVideoConferenceSecondStep();
        void OpenVideoConferenceParticipantsOrJoin();
        void OpenAddParticipants();
        /// <summary>
        /// The conference system may be left null, in which case only the join id and password are
        /// passed.
        /// </summary>
        void JoinVideoMeeting(string joinId, string joinPassword, ConferenceSystemType? type = null);
        /// <summary>
        /// Defaults are ConferenceSystemType.Undefined and a null meeting URL.
        /// </summary>
        void StartJoinVideoMeeting(ConferenceSystemType type = ConferenceSystemType.Undefined, string meetingUrl = null);
        void AddParticipantsToCurrentMeeting();
        void LaunchHdmiPresentation();
        void VideoConferenceToggleCamera();
        /// <summary>
        /// Share toggling here defaults to monitor 1, whereas PressShareButton defaults to index 0.
        /// </summary>
        void VideoConferenceToggleShare(int monitorIndex = 1);
        void VideoConferenceToggleRecording();
        string GetSessionState();
        void SendAppointmentsToMobileApps();
        /// <summary>
        /// Takes meeting states, an appointment type and an instant-meeting flag, and returns a new
        /// list for display cards.
        /// </summary>
        List<MeetingState> PrepareMeetingCards(IEnumerable<MeetingState> meetingStates, AppointmentType appointmentType, bool includeInstantMeeting);
        VideoConferenceData GetCurrentVideoConferenceData();
        ConferenceSystemType GetCurrentVideoMeetingType();
        void WhiteboardSaveToWorkspace();
        void WhiteboardCreateRecap();
        /// <summary>
        /// Deletion is split: asking receives the meeting, while confirming receives no argument.
        /// </summary>
        void AskDeleteMeeting(MeetingState state);
        void ConfirmDeleteMeeting();
        void WhiteboardExportCompleted(bool success);
    }
}
