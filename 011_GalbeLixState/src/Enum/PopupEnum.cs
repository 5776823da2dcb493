namespace GalbeLix.State.Enum
{
    /// <summary>
    /// Popups the display can show; Closed means none is open.
    /// </summary>
    public enum PopupEnum
    {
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
        MeetingRequired
    }
}
