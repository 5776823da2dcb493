/*
 * Defines the kinds of cloud storage and a flat table of string message names grouped by feature:
 * hub lifecycle, tokens, web conference controls, meetings and sessions, remote input, audio, task
 * switching, video conference systems and presentations. Several groups pair a request name
 * (Get..., Toggle...) with a past-tense or Set... name for the same feature. Trace a message by
 * its string value, since constant names and values do not always line up.
 */
namespace GarlaNix
{
    /// <summary>
    /// O365 is pinned to 0, and the other members follow implicitly as 1 and 2, so inserting a
    /// member before DropBox shifts the numeric value of every member after it.
    /// </summary>
    public enum CloudType
    {
        O365 = 0,
        GoogleDrive,
        DropBox,
    }

    /// <summary>
    /// Each value is a const, so it is copied into every assembly that references it at compile
    /// time, and changing a value means rebuilding those callers too.
    /// </summary>
    public static class HubCommands
    {
        /// <summary>
        /// The hub lifecycle names share the "PodHub" prefix, as do the presentation names at the
        /// end. From ConnectToPlannedMeetingMessage through SetMSExchangeCredentialsMessage, each
        /// value equals its constant name except GetShareScreensMessage.
        /// </summary>
        public const string ExitMessage = "PodHubExit";
        public const string JoinMessage = "PodHubJoin";
        public const string ConnectedMessage = "PodHubConnected";
        public const string DisconnectedMessage = "PodHubDisconnected";
        /// <summary>
        /// Names for pushing tokens and identifiers. SetCloudTokenTokenMessage holds
        /// "PodSetO356Token", and SetGoogleCalendarIdMessage holds "PodGoogleCalendarIdMessage",
        /// which has no Set in it.
        /// </summary>
        public const string SetRmsTokenMessage = "PodSetRmsToken";

        public const string SetRmsTokenInfoMessage = "PodSetRmsTokenInfo";
        public const string SetCloudTokenTokenMessage = "PodSetO356Token";
        public const string SetGoogleCalendarIdMessage = "PodGoogleCalendarIdMessage";
        public const string SetBtDeviceMessage = "PodSetBtDevice";
        public const string SetGoogleCalendarTokens = "PodSetGoogleCalendarTokens";
        public const string OpenWebConferenceMessage = "PodOpenWebConference";
        public const string CloseWebConferenceMessage = "PodCloseWebConference";

        /// <summary>
        /// These values end in AudioMuted and VideoMuted rather than in the Toggle wording of the
        /// constant names.
        /// </summary>
        public const string ToggleAudioWebConferenceMessage = "PodWebConferenceAudioMuted";
        public const string ToggleVideoWebConferenceMessage = "PodWebConferenceVideoMuted";
        public const string SwitchVideoWebConferenceMessage = "PodSwitchVideoWebConference";

        public const string ToggleTileViewMessage = "PodToggleTileViewMessage";

        public const string ConnectToPlannedMeetingMessage = "ConnectToPlannedMeetingMessage";
        public const string ConnectToMeetingMessage = "ConnectToMeetingMessage";
        public const string DisconnectFromMeetingMessage = "DisconnectFromMeetingMessage";

        /// <summary>
        /// The input names share their stems with the IPodHub methods SendMouse, SendMouseScroll,
        /// SendMouseZoom and SendKey, and the session names share theirs with StartSession,
        /// EndSession and GetSessionState.
        /// </summary>
        public const string SendMouseMessage = "SendMouseMessage";
        public const string SendMouseScrollMessage = "SendMouseScrollMessage";
        public const string SendMouseZoomMessage = "SendMouseZoomMessage";
        public const string SendKeyMessage = "SendKeyMessage";
        public const string StartSessionMessage = "StartSessionMessage";
        public const string RemoveAppointmentMessage = "RemoveAppointmentMessage";
        public const string EndSessionMessage = "EndSessionMessage";
        public const string GetSessionStateMessage = "GetSessionStateMessage";
        public const string SetSessionStateMessage = "SetSessionStateMessage";

        public const string TaskSwitcherMessage = "TaskSwitcherMessage";
        public const string ShowPodMessage = "ShowPodMessage";
        public const string StartVideoConferenceMessage = "StartVideoConferenceMessage";
        public const string StartApplicationMessage = "StartApplicationMessage";

        /// <summary>
        /// SetAppointmentsMessage, SetApplicationsMessage and SetMonitorsScreenshotsMessage share
        /// their stems with the IPodClient members SetAppointments, SetApplications and
        /// SetMonitorsScreenshots.
        /// </summary>
        public const string SetAppointmentsMessage = "SetAppointmentsMessage";
        public const string SetCanStartInstantMeeting = "SetCanStartInstantMeeting";
        public const string SetApplicationsMessage = "SetApplicationsMessage";
        public const string SetMonitorsScreenshotsMessage = "SetMonitorsScreenshotsMessage";
        public const string SetConfigurationMessage = "SetConfigurationMessage";

        /// <summary>
        /// Audio names come as requests (Toggle, Set, Get) alongside past-tense Setted and Getted
        /// names for the same volume and microphone state.
        /// </summary>
        public const string ToggleMicrophoneMessage = "ToggleMicrophoneMessage";
        public const string SetToggleMicrophoneMessage = "SetToggleMicrophoneMessage";
        public const string SetToggleVolumeMessage = "SetToggleVolumeMessage";
        public const string SetVolumeMessage = "SetVolumeMessage";
        public const string SettedVolumeMessage = "SettedVolumeMessage";
        public const string GetVolumeMessage = "GetVolumeMessage";
        public const string GetStatusMicrophoneMessage = "GetStatusMicrophoneMessage";
        public const string GettedVolumeMessage = "GettedVolumeMessage";
        public const string GettedStatusMicrophoneMessage = "GettedStatusMicrophoneMessage";
        public const string GettedStatusVolumeMessage = "GettedStatusVolumeMessage";

        public const string ShowHdmiPresentationMessage = "ShowHdmiPresentationMessage";

        public const string ToggleVcCameraMessage = "ToggleVcCameraMessage";
        public const string ToggleVcShareMessage = "ToggleVcShareMessage";
        public const string SetVcShareMessage = "SetVcShareMessage";

        public const string GetTaskSwitcherMessage = "GetTaskSwitcherMessage";
        /// <summary>
        /// Its value is "GetShareScreens", without the Message suffix carried by its neighbours.
        /// </summary>
        public const string GetShareScreensMessage = "GetShareScreens";
        public const string TaskSwitcherCloseMessage = "TaskSwitcherCloseMessage";
        public const string TaskSwitcherSelectMessage = "TaskSwitcherSelectMessage";
        public const string SetTaskSwitcherMessage = "SetTaskSwitcherMessage";

        /// <summary>
        /// The video conference names share their stems with the IPodHub methods
        /// GetVideoConferenceSystems and SearchParticipants and with the IPodClient setters
        /// SetVideoConferenceSystems and SetSearchParticipants.
        /// </summary>
        public const string GetVideoConferenceSystemsMessage = "GetVideoConferenceSystemsMessage";
        public const string SearchParticipantsMessage = "SearchParticipantsMessage";
        public const string AddParticipantsMessage = "AddParticipantsMessage";
        public const string SetVideoConferenceSystemsMessage = "SetVideoConferenceSystemsMessage";
        public const string SetSearchParticipantsMessage = "SetSearchParticipantsMessage";
        public const string ToggleDiscoveryMessage = "ToggleDiscoveryMessage";

        public const string GetApplicationsMessage = "GetApplicationsMessage";

        public const string OpenUriMessage = "OpenUriMessage";
        public const string SetMSExchangeCredentialsMessage = "SetMSExchangeCredentialsMessage";

        /// <summary>
        /// The presentation constants drop the Message suffix in both name and value, and they
        /// return to the "PodHub" prefix.
        /// </summary>
        public const string StartPresentation = "PodHubStartPresentation";
        public const string StopPresentation = "PodHubStopPresentation";
        public const string GetPresentation = "PodHubGetPresentation";
        public const string SetPresentationFocus = "PodHubSetPresentationFocus";
        public const string StartOneDrivePresentation = "PodHubStartOneDrivePresentation";
        public const string StartOneDriveCollaboration = "PodHubStartOneDriveCollaboration";
        public const string StartGoogleDrivePresentation = "PodHubStartGoogleDrivePresentation";
        public const string StartGoogleDriveCollaboration = "PodHubStartGoogleDriveCollaboration";
    }
}
