/*
 * Declares the commands a pod hub accepts: meeting connection, token and credential setters, web
 * conference and video conference control, session handling, remote mouse and keyboard input,
 * audio, task switching, application launch and document presentation. Every member returns bool
 * except GetDeviceInfo, which returns object. Members named Get... also return bool and carry no
 * payload in their return type.
 */
using WhiteboardBase;

namespace GarlaNix
{
    public interface IPodHub
    {
        bool ConnectToPlannedMeeting(PlannedMeeting plannedConnection);

        bool ConnectToMeeting(ServerConnection connection);

        bool DisconnectFromMeeting(string shortId);

        bool SetRmsToken(string token);

        bool SetRmsTokenInfo(OAuthTokenResponse token);

        bool SetGoogleToken(string token);

        bool SetGoogleCalendarId(string calendarId);

        bool SetDropBoxToken(string token);

        bool SetO356Token(string token);

        bool SetBtDevice(string btDevice);

        bool OpenWebConference(string joinUrl);

        bool ToggleAudioWebConference();

        bool ToggleVideoWebConference();

        bool ToggleTileView();

        bool CloseWebConference();

        bool SwitchVideoWebConference();

        object GetDeviceInfo();

        bool StartSession(string id);

        bool RemoveAppointment(string id);

        bool EndSession();

        /// <summary>
        /// An overload of EndSession that takes a flag; the parameterless overload is declared
        /// separately.
        /// </summary>
        bool EndSession(bool removeFromCalendar);

        /// <summary>
        /// Mouse coordinates are double, while the scroll deltas and zoom below are int.
        /// </summary>
        bool SendMouse(double x, double y, bool isDown, bool isRight);

        bool SendMouseScroll(int x, int y);

        bool SendMouseZoom(int zoom);

        bool SendKey(string input, bool isRawKey, bool ctrl, bool shift, bool alt);

        bool GetSessionState();

        bool FireTaskSwitcher();

        bool ShowPod();

        bool StartVideoConference();

        /// <summary>
        /// Both parameters are optional. A call written StartVideoConference() still binds to the
        /// parameterless overload above, because C# overload resolution prefers a candidate that
        /// needs no default arguments filled in.
        /// </summary>
        bool StartVideoConference(string confType = null, string[] participantsEmail = null);

        bool GetVideoConferenceSystems();

        bool SearchParticipants(string confType = null, string searchTerm = null);

        bool StartApplication(string id);

        bool ToggleMicrophone(bool status);

        bool SetVolume(float value);

        /// <summary>
        /// Returns bool, not a volume; the float level appears only on IPodClient.NotifyGetVolume.
        /// </summary>
        bool GetVolume();

        bool GetToggleMicrophone();

        bool ShowHdmiPresentation();

        bool ToggleVcCamera();

        bool ToggleVcShare();

        /// <summary>
        /// monitorIndex is an int index with no range stated here, so callers and implementers must
        /// agree on its base and its bounds.
        /// </summary>
        bool SetVcShare(bool activate, int monitorIndex);

        bool GetTaskSwitcher();

        bool GetShareScreens();

        /// <summary>
        /// The window handle travels as a string, not as a numeric handle type.
        /// </summary>
        bool TaskSwitcherClose(string handle);

        bool TaskSwitcherSelect(string handle);

        bool GetApplications();

        bool OpenUri(string uri);

        bool SetMSExchangeCredentials(object data);

        bool StartPresentation(PresentationDocument document);

        /// <summary>
        /// The OneDrive methods take a DocumentInfo and the Google Drive methods take a
        /// GoogleDriveItem, while StartPresentation takes a PresentationDocument.
        /// </summary>
        bool StartOneDrivePresentation(DocumentInfo docInfo);

        bool StartOneDriveCollaboration(DocumentInfo docInfo);

        bool StartGoogleDrivePresentation(GoogleDriveItem item);

        bool StartGoogleDriveCollaboration(GoogleDriveItem item);

        /// <summary>
        /// StopPresentation, GetPresentation and SetPresentationFocus take no arguments, so they
        /// act on whatever presentation the implementation holds as current.
        /// </summary>
        bool StopPresentation();

        bool GetPresentation();

        bool SetPresentationFocus();
    }
}
