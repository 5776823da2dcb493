/*
 * Two automation contracts. The base one answers whether it can take a given launch path and
 * parameter string, and then performs its handling with a retry count. The conference variant adds
 * control of a meeting client: it handles and closes its windows, presses camera and share
 * buttons, creates instant meetings, resets state, reports whether sharing runs, and raises events
 * when a meeting launches or closes.
 */
using Galvitia.Service.Data;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;

namespace Galvitia.Service.Automation
{
    public interface IAutomationService
    {
        bool CanHandle(string path, string parameters);
        bool Handle(int retry = 10, bool handled = false);
    }

    public interface IConferenceAutomationService : IAutomationService
    {
        /// <summary>
        /// Called through a variable typed as this interface, this returns the conference system
        /// kind. Called through a plain object reference, it resolves to object.GetType and returns
        /// the runtime Type instead.
        /// </summary>
        ConferenceSystemType GetType();
        event EventHandler<LaunchedMeetingData> MeetingLaunchedEvent;
        event EventHandler MeetingClosedEvent;
        bool HandleWindows(int retry = 10, bool videoConferenceHandled = false, bool activateVideo = false, bool fullScreen = false);
        void PressCameraButton();
        /// <summary>
        /// When omitted, the monitor index is 0 and no completion action is passed.
        /// </summary>
        void PressShareButton(bool activate, int monitorIndex = 0, Action onComplete = null);
        void CloseWindows();
        /// <summary>
        /// Receives the resource and calendar services from the caller, together with the meeting,
        /// its duration, a passive-monitor flag and a room-freeing delay. Any result is reported
        /// only through the optional two-string callback.
        /// </summary>
        void CreateInstantMeeting(string defaultPath, ISystemResourceService systemResourceService, ICalendarSharingService calendarService, MeetingState meeting, int durationInMinutes, bool passiveMonitor, int freeRoomDelay, Action<string, string> callbackUpdateMeeting = null);
        void ResetStates();
        /// <summary>
        /// Takes the screen list, the whiteboard service and both event handlers in one call. The
        /// configuration is an untyped object that defaults to null.
        /// </summary>
        void AttachWindowsEvents(List<ScreenDefinition> screenDefinitions, IWhiteboardInteractionService whiteboardInteractionService, EventHandler<LaunchedMeetingData> meetingLaunched, EventHandler meetingClosed, object configuration = null);
        bool IsShareRunning();
    }
}
