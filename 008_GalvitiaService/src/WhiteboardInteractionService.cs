/*
 * Forwards commands and state to the whiteboard application over the shared
 * WhiteboardPipeClient.Default pipe. It uses two forms: plain "name:payload" strings through
 * TrySendMessage, and named requests with an object payload through TrySendRequest, some of which
 * take response and error callbacks. Most methods are stateless one-line forwards. ShowWhiteboard
 * and OpenWebConference record launches in fields that CloseCurrentMeeting later reads and resets.
 * Both close methods share isClosingRunning, so only one close proceeds at a time, and the RMS
 * service, when present, is told when a video conference starts or ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;
using Galvitia.Core;
using Galvitia.Service.Data;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Enum;
using System.Linq;
using System.Threading;

namespace Galvitia.Service
{
    public class WhiteboardInteractionService : IWhiteboardInteractionService
    {

        #region Fields

        /// <summary>
        /// Becomes true once ShowWhiteboard is called with maximize true and stays true until
        /// CloseCurrentMeeting clears it; while set, a close waits 500 ms before sending.
        /// </summary>
        private bool hasLaunchedWhiteboard;
        /// <summary>
        /// Set by OpenWebConference; CloseCurrentMeeting reports the conference as ended only while
        /// this is true, then clears it.
        /// </summary>
        private bool hasLaunchedVideoConference;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first CloseCurrentMeeting call always passes the
        /// five-second check.
        /// </summary>
        private DateTime lastCloseMeetingRequest;
        private readonly IRMSService _rmsService;
        /// <summary>
        /// Shared guard for both close methods; while set, CloseCurrentMeeting and
        /// CloseCurrentMeetingWithParams return without doing anything.
        /// </summary>
        private bool isClosingRunning;

        #endregion

        /// <summary>
        /// The service the main screen view model reads; set by the main window.
        /// </summary>
        public static IWhiteboardInteractionService Instance { get; set; }

        /// <summary>
        /// The RMS service may be null; every use goes through ?., so notifications are then
        /// skipped while the launch flags still change.
        /// </summary>
        public WhiteboardInteractionService(IRMSService rmsService)
        {
            _rmsService = rmsService;
        }

        #region Public

        public void SetAppPropertiesDrawingMode(int drawingMode)
        {
            // Newtonsoft serializes each pair as an object with Key and Value, so drawingMode 3
            // becomes setAppProperties:[{"Key":"DrawingType","Value":"3"}].
            var listAppProperties = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("DrawingType", drawingMode.ToString())
            };

            WhiteboardPipeClient.Default.TrySendMessage($"setAppProperties:{JsonConvert.SerializeObject(listAppProperties)}");
        }

        public void DisconnectAllPodUsers()
        {
            WhiteboardPipeClient.Default.TrySendMessage("DisconnectAllPodUsers");
        }

        public void DisconnectAllPodControllers()
        {
            WhiteboardPipeClient.Default.TrySendMessage("DisconnectAllPodControllers");
        }

        public void ToggleDiscovery(bool value)
        {
            // The bool travels as the request payload rather than being embedded in a message
            // string.
            WhiteboardPipeClient.Default.TrySendRequest("ToggleDiscovery", value);
        }
        

        public void ShowWhiteboard(bool maximize)
        {
            // bool.ToString yields "True" or "False", so the message reads ShowWhiteboard:True or
            // ShowWhiteboard:False.
            WhiteboardPipeClient.Default.TrySendMessage($"ShowWhiteboard:{maximize}");
            // The OR keeps an earlier maximized launch recorded even when a later call passes
            // false.
            hasLaunchedWhiteboard = hasLaunchedWhiteboard || maximize;
        }

        public void ConnectToServer(string serverUrl, string meetingId, string PIN, string moderatorPIN)
        {
            var state = new RMSServerConnectionState(serverUrl, meetingId, PIN, moderatorPIN);
            // The connection details are serialized to JSON and appended after the colon of the
            // message text.
            WhiteboardPipeClient.Default.TrySendMessage($"connectToServer:{JsonConvert.SerializeObject(state)}");
        }

        public void OpenWebConference(string joinUrl, string meetingId)
        {
            // The second tuple item is always true here; meetingId is not sent to the whiteboard
            // and is used only for the RMS notification.
            WhiteboardPipeClient.Default.TrySendRequest("OpenWebConference", new Tuple<string, bool>(joinUrl, true));
            hasLaunchedVideoConference = true;

            _rmsService?.NotifyUserVideoConferenceStatus(meetingId, true);
        }

        public void ToggleScreenRotation()
        {
            WhiteboardPipeClient.Default.TrySendMessage("toggleScreenRotation: true");
        }

        public void CloseCurrentMeeting(string meetingId, bool createRecap)
        {
            // Also returns while a CloseCurrentMeetingWithParams request is still waiting for its
            // response, because both methods share this flag.
            if (isClosingRunning) return;
            

            // Debounce: with a request at 10:00:00, calls at 10:00:03 are ignored and one at
            // 10:00:06 runs. Ignored calls do not move lastCloseMeetingRequest, so the window is
            // not extended.
            if (DateTime.Now.Subtract(lastCloseMeetingRequest).TotalSeconds > 5)
            {
                isClosingRunning = true;
                lastCloseMeetingRequest = DateTime.Now;
                
                if (hasLaunchedWhiteboard)
                {
                    hasLaunchedWhiteboard = false;
                    // Blocks the calling thread for half a second before the close request is
                    // sent.
                    Thread.Sleep(500);
                }

                // Sent regardless of which launches occurred; only the surrounding bookkeeping
                // depends on the flags.
                WhiteboardPipeClient.Default.TrySendRequest("CloseCurrentMeeting", createRecap);

                // A blank meetingId leaves hasLaunchedVideoConference set, so a later close with a
                // valid id can still send the end notification.
                if (hasLaunchedVideoConference && !string.IsNullOrWhiteSpace(meetingId))
                {
                    _rmsService?.NotifyUserVideoConferenceStatus(meetingId, false);
                    hasLaunchedVideoConference = false;
                }
                
                // Cleared in the same synchronous call, so the early return above only affects
                // calls that overlap this one.
                isClosingRunning = false;
            }
        }

        public void GetCloudConnections(Action<bool, bool, bool> callback)
        {
            // The callback is invoked only if a response arrives; no error handler is given here.
            WhiteboardPipeClient.Default.TrySendRequest("GetCloudConnections", null, response =>
            {
                bool dropBoxIsConnected = response.ResponseData.DropBox;
                bool googleDriveIsConnected = response.ResponseData.Google;
                bool oneDriveIsConnected = response.ResponseData.OneDrive;
                // The argument order differs from the read order: OneDrive first, then DropBox,
                // then Google Drive.
                callback(oneDriveIsConnected, dropBoxIsConnected, googleDriveIsConnected);
            });
        }

        public void StartOrCreateMeeting(string meetingName, bool videoConferenceLaunched, List<ScreenDefinition> availableScreens)
        {
            // Only the name is sent, as an object with a single meetingName property.
            WhiteboardPipeClient.Default.TrySendRequest("StartOrCreateMeeting", new
            {
                meetingName
            });
        }

        public void OpenServerConnection(string title, 
            string serverUrl, 
            string meetingId, 
            string PIN, 
            string moderatorPIN, 
            bool videoConferenceLaunched, 
            List<ScreenDefinition> availableScreens)
        {
            // The recap flag in the payload is always true. StartOrCreateMeeting runs from the
            // response callback, so it follows only after the whiteboard answers, using title as
            // the meeting name.
            WhiteboardPipeClient.Default.TrySendRequest("OpenServerConnection", new ServerConnectionWithRecap(serverUrl, meetingId, PIN, moderatorPIN, true), response =>
            {
                StartOrCreateMeeting(title, videoConferenceLaunched, availableScreens);
            });
        }

        public void SetSessionState(string state)
        {
            WhiteboardPipeClient.Default.TrySendRequest("SetSessionState", state);
        }

        public void SetAppointments(IList<MeetingState> meetings, 
            bool isLightMeetingStarted, 
            IList<ConferenceApplicationState> confSystems, 
            string sessionState)
        {
            // The list is built twice: room appointments first, then user appointments
            // concatenated after them, and meetings of any other type are not sent. For a meeting
            // with Id "42" and type RoomAppointment, id becomes "RoomAppointment_42". An empty Id
            // becomes "LOCAL" when a light meeting has started, otherwise an empty string. For a
            // Default online meeting type, one conference system gives its type; with several, the
            // first Selected system's type is used. Otherwise the meeting's own type is used.
            var mapped = meetings.Select(m => 
                new { 
                    id = string.IsNullOrWhiteSpace(m.Id) == false
                                ? $"{m.AppointmentType}_{m.Id}"
                                : isLightMeetingStarted ? "LOCAL" : string.Empty,
                    title = m.Title,
                    host = m.Host,
                    timeSlot = new { StartDate = m.TimeSlot.StartDate.ToUniversalTime().ToString("o"), EndDate = m.TimeSlot.EndDate.ToUniversalTime().ToString("o") },
                    joinAllowed = isLightMeetingStarted || m.HasCheckin,
                    canJoinRoom = QualifyMeetingForRoomManagement(m),
                    bookedOnlineMeetingType =
                        m.OnlineMeetingType == ConferenceSystemType.Default && confSystems.Count == 1 ? confSystems.First().Type.ToString() :
                        m.OnlineMeetingType == ConferenceSystemType.Default && confSystems.Any(c => c.Selected) ? confSystems.First(c => c.Selected).Type.ToString() :
                        m.OnlineMeetingType.ToString(),
                    m.AppointmentType,
                    onlineMeetingSystems = isLightMeetingStarted || m.HasCheckin
                        ? confSystems?.Select(c => new { Type = c.Type.ToString(), c.Name }).ToList()
                        : null,
                    sessionState = isLightMeetingStarted || m.HasCheckin ? sessionState : null,
                    isSingleMeeting = m.ScheduleType == AppointmentScheduleType.Default,
                    isRoomMeeting = m.AppointmentType == AppointmentType.RoomAppointment,
                    isInstantMeeting = isLightMeetingStarted == false,
                    canDelete = m.CanDelete,
                    checkinTime = isLightMeetingStarted || m.HasCheckin
                        ? m.CheckinTime.ToUniversalTime().ToString("o")
                        : null
                })
                .Where(a => a.isRoomMeeting == true)
                .Concat(meetings.Select(m =>
                new
                {
                    id = string.IsNullOrWhiteSpace(m.Id) == false
                                ? $"{m.AppointmentType}_{m.Id}"
                                : isLightMeetingStarted ? "LOCAL" : string.Empty,
                    title = m.Title,
                    host = m.Host,
                    timeSlot = new { StartDate = m.TimeSlot.StartDate.ToUniversalTime().ToString("o"), EndDate = m.TimeSlot.EndDate.ToUniversalTime().ToString("o") },
                    joinAllowed = isLightMeetingStarted || m.HasCheckin,
                    canJoinRoom = QualifyMeetingForRoomManagement(m),
                    bookedOnlineMeetingType =
                        m.OnlineMeetingType == ConferenceSystemType.Default && confSystems.Count == 1 ? confSystems.First().Type.ToString() :
                        m.OnlineMeetingType == ConferenceSystemType.Default && confSystems.Any(c => c.Selected) ? confSystems.First(c => c.Selected).Type.ToString() :
                        m.OnlineMeetingType.ToString(),
                    m.AppointmentType,
                    onlineMeetingSystems = isLightMeetingStarted || m.HasCheckin
                        ? confSystems?.Select(c => new { Type = c.Type.ToString(), c.Name }).ToList()
                        : null,
                    sessionState = isLightMeetingStarted || m.HasCheckin ? sessionState : null,
                    isSingleMeeting = m.ScheduleType == AppointmentScheduleType.Default,
                    isRoomMeeting = m.AppointmentType == AppointmentType.RoomAppointment,
                    isInstantMeeting = isLightMeetingStarted == false,
                    canDelete = m.CanDelete,
                    checkinTime = isLightMeetingStarted || m.HasCheckin
                        ? m.CheckinTime.ToUniversalTime().ToString("o")
                        : null
                })
                .Where(a => a.AppointmentType == AppointmentType.UserAppointment));

            // Passes the lazy LINQ query itself, so the projection runs whenever the payload is
            // enumerated during sending.
            WhiteboardPipeClient.Default.TrySendRequest("SetAppointments", mapped);
        }

        public void SetCanStartInstantMeeting(bool value)
        {
            WhiteboardPipeClient.Default.TrySendRequest("SetCanStartInstantMeeting", value);
        }

        public void SetApplications(object applications)
        {
            WhiteboardPipeClient.Default.TrySendRequest("SetApplications", applications);
        }

        public void SetConfiguration(object configuration)
        {
            WhiteboardPipeClient.Default.TrySendRequest("SetConfiguration", configuration);
        }

        /// <summary>
        /// All four parameters are optional, so a bare call sends AlwaysDisconnectUser true with
        /// null version and application list.
        /// </summary>
        public void SetPodPluginSettings(bool keepAlive = false, string productVersion = null, List<ScreenDefinition> screenDefinitions = null, object appList = null)
        {
            // Under the Pod's PodSettings names. The screen parameters are accepted but not forwarded:
            // the default screen size is always null. AlwaysDisconnectUser is the inverse of keepAlive.
            WhiteboardPipeClient.Default.TrySendRequest("SetPodPluginSettings", new
            {
                AlwaysDisconnectUser = !keepAlive,
                AppList = appList,
                ProductVersion = productVersion,
                DefaultScreenSize = default(Rectangle?)
            });
        }

        public void SetPodBTSettings(bool bleProximityEnabled = false, int dbInRange = -85, int dbOutRange = -95, int checkDelayInSeconds = 10)
        {
            // The defaults send bleProximityEnabled false, in-range -85, out-of-range -95 and a
            // 10-second check delay under the property names shown.
            WhiteboardPipeClient.Default.TrySendRequest("SetPodBTSettings", new
            {
                bleProximityEnabled = bleProximityEnabled,
                proximityDBLevelInRange = dbInRange,
                proximityDBLevelOutRange = dbOutRange,
                proximityCheckDelayInSeconds = checkDelayInSeconds
            });
        }



        public void SetToggleMicrophoneMessage( bool status)
        {
            WhiteboardPipeClient.Default.TrySendRequest("SetToggleMicrophoneMessage", status);
        }

        public void SetToggleSpeakeMessage( bool status)
        {
            // The request name uses Volume although the method name says Speake; the whiteboard
            // side matches on the request string.
            WhiteboardPipeClient.Default.TrySendRequest("SetToggleVolumeMessage", status);
        }

        public void SettedVolumeMessage(bool value)
        {
            WhiteboardPipeClient.Default.TrySendRequest("SettedVolumeMessage", value);
        }

        public void GettedVolumeMessage(float volume)
        {
            WhiteboardPipeClient.Default.TrySendRequest("GettedVolumeMessage", volume);
        }

        public void GettedMicrophoneStatusMessage(bool status)
        {
            // The request string orders the words as GettedStatusMicrophoneMessage, differing from
            // the method name.
            WhiteboardPipeClient.Default.TrySendRequest("GettedStatusMicrophoneMessage", status);
        }

        public void GettedVolumeStatusMessage(bool status)
        {
            // Likewise sends GettedStatusVolumeMessage rather than the method's own word order.
            WhiteboardPipeClient.Default.TrySendRequest("GettedStatusVolumeMessage", status);
        }

        public void SendTaskSwitcher(object windows)
        {
            WhiteboardPipeClient.Default.TrySendRequest("SetTaskSwitcher", windows);
        }

        public void SetVideoConferenceSystems(IEnumerable<string> confSystems)
        {
            WhiteboardPipeClient.Default.TrySendRequest("SetVideoConferenceSystems", confSystems);
        }

        public void SetSearchParticipants(IEnumerable<SearchUserData> result)
        {
            WhiteboardPipeClient.Default.TrySendRequest("SetSearchParticipants", result);
        }

        public void SetMonitorsScreenshots(Dictionary<int, string> monitors)
        {
            try
            {
                // A null dictionary makes Select throw ArgumentNullException, which the catch
                // below logs instead of propagating; an empty dictionary sends an empty sequence.
                var request = monitors.Select(monitor => new { id = monitor.Key, screenshot = monitor.Value});
                WhiteboardPipeClient.Default.TrySendRequest("SetMonitorsScreenshots", request);
            }
            catch (Exception e)
            {
                Logger.Error(e, "SetMonitorsScreenshots");
            }
        }

        public void GetCurrentWhiteboardState(Action<WhiteboardMeetingState> state)
        {
            // The response data is read dynamically, so the property names must match what the
            // whiteboard returns.
            WhiteboardPipeClient.Default.TrySendRequest("GetCurrentWhiteboardState", null, whiteboardResponse =>
            {
                var currentMeeting = whiteboardResponse.ResponseData.CurrentMeeting;

                // The callback is optional; with null state the response is read but nothing is
                // reported.
                state?.Invoke(new WhiteboardMeetingState()
                {
                    IsLocal = (bool)currentMeeting.IsLocal,
                    HasData = (bool)currentMeeting.HasData,
                    CanSave = currentMeeting.CanSave != null ? (bool)currentMeeting.CanSave : (bool)currentMeeting.IsLocal
                });
            }, error =>
            {
                // On error the caller still gets a result: a default-constructed state instead of
                // no call at all.
                state?.Invoke(new WhiteboardMeetingState());
            });
        }

        public void RequestUpdateLeaveMeeting(CancellationToken ct)
        {
            // The token is checked once before sending; cancellation after this point does not
            // stop the request.
            if (ct.IsCancellationRequested)
                return;

            WhiteboardPipeClient.Default.TrySendRequest("UpdateLeaveMeeting");
        }

        public void CloseCurrentMeetingWithParams(bool createRecap, bool saveToUserRms, string meetingName, Action onFinished)
        {
            if (isClosingRunning)
                return;

            // Unlike CloseCurrentMeeting, the flag is cleared only inside the response or error
            // callback. If neither arrives, the flag stays set and both close methods keep
            // returning early.
            isClosingRunning = true;

            WhiteboardPipeClient.Default.TrySendRequest("CloseCurrentMeetingWithParams", new
            {
                createRecap,
                meetingName,
                saveToUserRms
            }, response =>
            {
                isClosingRunning = false;
                // onFinished is invoked without a null check and only on success; the error path
                // clears the flag but does not call it.
                onFinished.Invoke();
            }, error =>
            {
                // Clearing the flag here lets a later close proceed after a failed request.
                isClosingRunning = false;
            });
        }

        public void SaveToWorkspace(string meetingName)
        {
            WhiteboardPipeClient.Default.TrySendRequest("SaveToWorkspace", meetingName);
        }

        public void CreateRecap(List<string> emails)
        {
            WhiteboardPipeClient.Default.TrySendRequest("CreateRecap", emails);
        }

        public void Screenshot()
        {
            WhiteboardPipeClient.Default.TrySendMessage("Screenshot");
        }

        public void CaptureRegion()
        {
            WhiteboardPipeClient.Default.TrySendMessage("CaptureRegion");
        }

        public void ChangePosition(Rectangle rect)
        {
            WhiteboardPipeClient.Default.TrySendRequest("ChangePosition", rect);
        }

        public void SendRequest(PipeClientRequest message)
        {
            // The whole PipeClientRequest is wrapped as the payload of a request named
            // SendRequest, not sent as its own request.
            WhiteboardPipeClient.Default.TrySendRequest("SendRequest", message);
        }
        /// <summary>
        /// Fake meetings and user appointments always qualify; any other meeting falls back to its
        /// own CanJoinRoom value. SetAppointments sends the result as canJoinRoom.
        /// </summary>
        private static bool QualifyMeetingForRoomManagement(MeetingState meeting)
        {
            if (meeting.IsFakeMeeting) return true;
            if (meeting.AppointmentType == AppointmentType.UserAppointment) return true;
            return meeting.CanJoinRoom;
        }
        #endregion
    }
}
