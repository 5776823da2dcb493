namespace Galvitia.State.Enum
{
    /// <summary>
    /// Values are explicit and sent as numbers. New events must take new numbers and not reuse
    /// existing ones.
    /// </summary>
    public enum WhiteboardEventType
    {
        None = 0,
        WhiteboardActivated = 1,
        MeetingOpened = 2,
        StartSession = 3,
        EndSession = 4,
        SessionState = 5,
        ShowPod = 6,
        StartApplication = 7,
        HubJoinUser = 8,
        HubExitUser = 9,
        StartVideoConference = 10,
        JoinVideoConference = 11,
        UserEndMeeting = 12,
        ShowHdmiPresentation = 13,
        ToggleCamera = 14,
        ToggleShare = 15,
        GetVideoConferenceSystems = 16,
        SearchParticipants = 17,
        GetApplications = 18,
        DeviceConnected = 19,
        AddParticipants = 20,
        RemoveAppointment = 21,
        OpenUri = 22,
        RmsUser = 23,
        GetConfiguration = 24,
        OpenPopup = 25,
        ClosePopup = 26,
        StartWorkspace = 27,
        DocumentPresentationStarted = 28,
        DocumentCollaborationStarted = 29,
        DocumentPresentationActivated = 30,
        DocumentCollaborationActivated = 31,
        PipeClientRequest = 32,
        DeviceDisconnected = 33
        ,
        // Names 008's WhiteboardPipeServerActor raises, for the events above.
        RequestRecived = PipeClientRequest,
        SessionStateRequested = SessionState,
        OpenGalvitiaPopup = OpenPopup,
        CloseGalvitiaPopup = ClosePopup,
        RemovePodAppointmentReceived = RemoveAppointment,
        AddPodAppointmentParticipantsReceived = AddParticipants,
        CreateVideoConference = StartVideoConference,
        ToggleVcCamera = ToggleCamera,
        ToggleVcShare = ToggleShare,
        UserConnected = HubJoinUser,
        UserExited = HubExitUser,
        WhiteboardOpened = WhiteboardActivated,
        LoadSharedConnection = MeetingOpened,
        RMSUserStateChanged = RmsUser,
        ConnectedUserReceived = 34,
        DisconnectedUserReceived = 35,
        // Name GalbeLix's main screen view model uses.
        PipeRequest = PipeClientRequest
    }
}
