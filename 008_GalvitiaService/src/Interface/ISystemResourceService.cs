/*
 * Host resource control for the room service. Applications are launched and killed in two tracked
 * groups, session and profile, each exposed as a MonitoredProcessService with its own cleanup
 * callback. The same service opens online meetings, creates and deletes scheduled tasks and runs
 * PowerShell scripts. It also shows on-screen keyboards and touchpads, drives an HDMI camera, and
 * minimizes windows, invokes the task switcher and places the cursor.
 */
using Galvitia.Service.Data;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using System;

namespace Galvitia.Service.Interface
{
    public interface ISystemResourceService
    {
        MonitoredProcessService MonitoredSession { get; }
        MonitoredProcessService MonitoredProfile { get; }
        /// <summary>
        /// Only the session launcher offers useShellExecute (default true), ignoreDuplicate and
        /// appTypeW. Both launchers default to setForeground and setMaximized false and
        /// ApplicationType.Regular.
        /// </summary>
        void LaunchSessionApplicationAsync(string meetingId, string path, string parameters = "", string processName = "", bool setForeground = false, bool setMaximized = false, ApplicationType appType = ApplicationType.Regular, bool running = false, bool useShellExecute = true, bool passiveMonitor = false, bool ignoreDuplicate = false, AppType appTypeW = AppType.TestApp);
        void KillAllSessionProcessCloseRequested();
        void KillAllSessionProcessLaunched(ConferenceSystemType? ignoreConferenceSystem = null);
        void CloseAllVideoConferences();
        /// <summary>
        /// Profile launches lack the shell-execute, duplicate and app-type options of session
        /// launches.
        /// </summary>
        void LaunchProfileApplicationAsync(string meetingId, string path, string parameters = "", string processName = "", bool setForeground = false, bool setMaximized = false, ApplicationType appType = ApplicationType.Regular, bool running = false, bool passiveMonitor = false);
        void KillAllProfileProcessCloseRequested();
        void KillAllProfileProcessLaunched();
        /// <summary>
        /// Unlike the plain launchers, this defaults setMaximized to true.
        /// </summary>
        void LaunchOnlineMeeting(MeetingState meeting, bool setMaximized = true, string processName = "", bool running = false, bool passiveMonitor = false);
        void InvokeWindowsTaskSwitcher();
        void MinimizeAllWindows();
        /// <summary>
        /// Logon tasks take a user SID and a start delay, daily tasks take a DateTime, and
        /// on-demand tasks take only a name and path.
        /// </summary>
        void CreateTaskOnLogon(string name, string pathToExecute, string userSid, TimeSpan delay);
        void DeleteTask(string name);
        void RemoveTaskToExecute(string name);
        void CreateTaskDaily(string name, string pathToExecute, DateTime time);
        void CreateTaskOnDemand(string name, string pathToExecute);
        void ExecutePowerShellScript(string filename);
        /// <summary>
        /// Both cleanup delegates, user then session, are set in a single call.
        /// </summary>
        void SetCallbackCleanUp(MonitoredProcessService.CallbackCleanupDelegate userCallback, MonitoredProcessService.CallbackCleanupDelegate sessionCallback);
        /// <summary>
        /// The virtual keyboard and touchpad toggles take a point, while the Velvevo openers take
        /// four rectangle edges.
        /// </summary>
        void ToggleVirtualKeyboard(double x, double y);
        /// <summary>
        /// Only the touchpad toggle has the moveCenter option, which defaults to false.
        /// </summary>
        void ToggleVirtualTouchpad(double x, double y, bool moveCenter = false);
        void OpenVelvevoTouchpad(double left, double top, double right, double bottom);
        void OpenVelvevoKeyboard(double left, double top, double right, double bottom);
        void SetCursorOnPrimaryScreen();
        /// <summary>
        /// Launching also takes showOnLoad; the toggle takes the same models and fullscreen flag,
        /// and closing takes nothing.
        /// </summary>
        void LaunchHdmiCamera(bool hdmiMonitorEnabled, string hdmiVideoModel, string hdmiAudioModel, bool showOnLoad, bool fullscreen);
        void ToggleHdmiCamera(bool hdmiMonitorEnabled, string hdmiVideoModel, string hdmiAudioModel, bool fullscreen);
        void CloseHdmiCamera();
        /// <summary>
        /// Unlike the other launch methods, this one returns the started Process to its caller.
        /// </summary>
        System.Diagnostics.Process LaunchApplicationElevated(string path, string parameters = "");
        void OpenTaskSwitcherAfterScreenShare();
    }
}
