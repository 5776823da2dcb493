/*
 * Names every popup the screen can show, then alias names that reuse the values of earlier
 * members, so an alias and its target compare equal and cannot be told apart at run time. Several
 * aliases point at one member: INITIALIZED and Screensaver both equal CefBrowser, and OpenSearch
 * and CallOut both equal VideoConferenceAddParticipants.
 */
namespace GalbeLix.State.Enum
{
    public enum PopupEnum
    {
        /// <summary>
        /// AppLoading is value 0, so default(PopupEnum) and an unset field read as AppLoading
        /// (alias INITIALIZING), not Undefined, which is 20.
        /// </summary>
        AppLoading,
        Closed,
        Applications,
        HowToPresent,
        LeaveMeeting,
        VideoConferences,
        VideoConferencesSecondStep,
        VideoConferenceParticipantsOrJoin,
        VideoConferenceAddParticipants,
        ScreenShare,
        ExtendMeeting,
        PassiveMonitorPresentation,
        DeleteMeeting,
        CefBrowser,
        MeetingRequired,
        WhiteboardSavingPreparationPopup,
        ScreenSharing,
        SettingsMenu,
        Proxy,
        AboutSettings,
        // The state before any popup was opened or closed.
        Undefined,

        // Names the actors and view models use for the popups above.
        None = Closed,
        INITIALIZING = AppLoading,
        INITIALIZED = CefBrowser,
        Screensaver = CefBrowser,
        LeaveSession = LeaveMeeting,
        VideoConferencesStep1 = VideoConferences,
        JoinMeetingConfirmation = VideoConferencesSecondStep,
        OpenSearchParticipantsSecondStep = VideoConferencesSecondStep,
        OpenSearchParticipantsAndJoin = VideoConferenceParticipantsOrJoin,
        OpenSearch = VideoConferenceAddParticipants,
        CallOut = VideoConferenceAddParticipants,
        SelectScreen = ScreenShare,
        RoomExpirationPopUp = ExtendMeeting,
        PassiveMonitorUsage = PassiveMonitorPresentation,
        ConfirmDeleteMeeting = DeleteMeeting
    }
}
