/*
 * Command channel from the service to the whiteboard application. It starts, opens and closes
 * meetings and server connections, and pushes appointments, configuration, applications, plugin
 * and Bluetooth settings, audio replies, task-switcher data, search results and monitor
 * screenshots. It also asks for screenshots or region capture. Answers that come back later arrive
 * through callbacks (GetCloudConnections, GetCurrentWhiteboardState,
 * CloseCurrentMeetingWithParams), and SendRequest forwards a prepared pipe request as is.
 */
using System.Drawing;
using System.Collections.Generic;
using Galvitia.State;
using Galvitia.Service.Data;
using System;

namespace Galvitia.Service.Interface
{
    public interface IWhiteboardInteractionService
    {
        void SetAppPropertiesDrawingMode(int drawingMode);
        void ShowWhiteboard(bool maximize);
        void ConnectToServer(string serverUrl, string meetingId, string PIN, string moderatorPIN);
        void OpenWebConference(string joinUrl, string meetingId);
        void ToggleScreenRotation();
        void DisconnectAllPodUsers();
        void DisconnectAllPodControllers();
        void ToggleDiscovery(bool value);
        void CloseCurrentMeeting(string meetingId, bool createRecap);
        /// <summary>
        /// The callback receives three booleans, one per cloud connection status.
        /// </summary>
        void GetCloudConnections(Action<bool, bool, bool> callback);
        void StartOrCreateMeeting(string meetingName, bool videoConferenceLaunched, List<ScreenDefinition> availableScreens);
        void OpenServerConnection(string title, string serverUrl, string meetingId, string PIN, string moderatorPIN, bool videoConferenceLaunched, List<ScreenDefinition> availableScreens);
        void SetSessionState(string state);
        /// <summary>
        /// Appointments go out together with the light-meeting flag, conference systems and session
        /// state in a single call.
        /// </summary>
        void SetAppointments(IList<MeetingState> meetings, bool isLightMeetingStarted, IList<ConferenceApplicationState> confSystems, string sessionState);
        void SetCanStartInstantMeeting(bool value);
        void SetApplications(object applications);
        void SetConfiguration(object configurations);
        /// <summary>
        /// Every setting is optional: keepAlive is false and the rest are null, with the
        /// application list untyped.
        /// </summary>
        void SetPodPluginSettings(bool keepAlive = false, string productVersion = null, List<ScreenDefinition> screenDefinitions = null, object appList = null);
        /// <summary>
        /// By default proximity is off, the in-range threshold is -85 and the out-of-range
        /// threshold is -95, checked every 10 seconds. A reading of -90 lies below the first value
        /// and above the second.
        /// </summary>
        void SetPodBTSettings(bool bleProximityEnabled = false, int dbInRange = -85, int dbOutRange = -95, int checkDelayInSeconds = 10);
        void SetToggleMicrophoneMessage(bool status);
        void SetToggleSpeakeMessage(bool status);
        /// <summary>
        /// These audio messages answer earlier requests, each carrying one status flag or, for
        /// volume, a float level.
        /// </summary>
        void SettedVolumeMessage(bool status);
        void GettedVolumeMessage(float volume);
        void GettedMicrophoneStatusMessage(bool status);
        void GettedVolumeStatusMessage(bool status);
        void SendTaskSwitcher(object windows);
        void SetVideoConferenceSystems(IEnumerable<string> confSystems);
        void SetSearchParticipants(IEnumerable<SearchUserData> result);
        /// <summary>
        /// Screenshots are keyed by an integer monitor index with string contents.
        /// </summary>
        void SetMonitorsScreenshots(Dictionary<int, string> monitors);
        void GetCurrentWhiteboardState(Action<WhiteboardMeetingState> state);
        /// <summary>
        /// Asks the whiteboard to refresh its leave-meeting data; nothing is sent once the token is cancelled.
        /// </summary>
        void RequestUpdateLeaveMeeting(System.Threading.CancellationToken ct);
        /// <summary>
        /// Unlike CloseCurrentMeeting, this takes the meeting name and a completion action to run
        /// once closing finishes.
        /// </summary>
        void CloseCurrentMeetingWithParams(bool createRecap, bool saveToUserRms, string meetingName, Action onFinished);
        void SaveToWorkspace(string meetingName);
        void CreateRecap(List<string> emails);
        void Screenshot();
        void CaptureRegion();
        void ChangePosition(Rectangle rect);
        void SendRequest(PipeClientRequest message);
    }
}
