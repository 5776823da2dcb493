using CoreLibraries.Extensions;
using Galvitia.Core;
using Galvitia.Service.Data;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using UIAComWrapper;
using static Galvitia.Service.Data.ScreenDefinition;

namespace Galvitia.Service.Automation
{
    using Galvitia.Service.Helper;
    /// <summary>
    /// Service for operating Microsoft Teams
    /// </summary>
    public partial class TeamsAutomation : IConferenceAutomationService
    {
        #region Private fields

        #region Teams

        /// <summary>
        /// Win32 WM_CLOSE message id. CloseWebWindows and CloseDesktopWindows send it to each
        /// window they select to ask that window to close.
        /// </summary>
        private const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Backing field for Default, created on first read and reused afterwards.
        /// </summary>
        private static TeamsAutomation _instance;
        /// <summary>
        /// Screen layout supplied by AttachWindowsEvents. It picks the target monitors when windows
        /// are moved and tells whether a screen of type Secondary exists, which turns on the extra
        /// share and video handling.
        /// </summary>
        private List<ScreenDefinition> _screenDefinitions;
        /// <summary>
        /// Handle of the desktop window whose document value contained "/_#/" and which
        /// PerformDesktopTeamsWindows hid. GetDesktopDocumentElement never restores this handle
        /// when it is minimized, so it stays hidden. Zero until such a window is seen.
        /// </summary>
        private IntPtr teamsRoomWindow = IntPtr.Zero;
        /// <summary>
        /// Time of the last MeetingLaunchedEvent. FireMeetingLaunchedEvent drops repeats within 10
        /// seconds, and ResetStates clears the value so the next launch fires at once.
        /// </summary>
        private DateTime _lastLaunchedEvent = DateTime.MinValue;
        /// <summary>
        /// Set when a desktop notification window opens. A meeting window that opens within 20
        /// seconds afterwards counts as an incoming call and raises MeetingLaunchedEvent.
        /// </summary>
        private DateTime _lastIngoingCall = DateTime.MinValue;

        /// <summary>
        /// Throttle timestamps for PressShareButton and PressRecordingButton. A call less than 2
        /// seconds after the last accepted call of the same kind returns without acting.
        /// </summary>
        private DateTime _lastShare = DateTime.MinValue;
        private DateTime _lastRec = DateTime.MinValue;

        /// <summary>
        /// Handles that already have a UI Automation close handler. AttachCloseEvent uses the set
        /// to avoid duplicate handlers, and Default_WindowRectChanged re-maximizes only these
        /// windows. An entry is removed when its handler finds that the handle is no longer a
        /// window.
        /// </summary>
        private HashSet<IntPtr> attachedClosedWindows = new HashSet<IntPtr>();

        /// <summary>
        /// Describes the separate window that the desktop client opens for shared content. Its
        /// closing is recorded as a stop time instead of a meeting close, and its timestamps keep
        /// the pop-out button from being pressed again while it exists or right after a start or
        /// stop.
        /// </summary>
        private struct LastUserShareContentData
        {
            public DateTime LastStart { get; set; }
            /// <summary>
            /// Null means no stop has been recorded since the data was last replaced;
            /// PerformInvokeMoveShareContentButtonAsync checks it before applying the 2-second
            /// rule.
            /// </summary>
            public DateTime? LastStop { get; set; }
            public IntPtr WindowHandle { get; set; }
        }
        /// <summary>
        /// Because the field holds a struct, member assignments such as
        /// _lastUserShareContentData.LastStart = ... change this field in place.
        /// PerformInvokeMoveShareContentButtonAsync replaces it whole, which resets WindowHandle to
        /// zero and LastStop to null.
        /// </summary>
        private LastUserShareContentData _lastUserShareContentData;

        /// <summary>
        /// Cast from the object passed to AttachWindowsEvents; its UseDesktopClient flag chooses
        /// the desktop or browser path in every dispatching method.
        /// </summary>
        private TeamsAutomationConfiguration _configuration;
        #endregion
        #endregion

        #region Teams configuration handlers
        /// <summary>
        /// Gets a static instance of the Teams automation service
        /// </summary>
        public static TeamsAutomation Default
        {
            get
            {
                // Created on first read, then the same object is returned. Every caller of Default
                // therefore shares its fields, including the configuration and screen layout set
                // by AttachWindowsEvents.
                if (_instance == null)
                {
                    _instance = new TeamsAutomation();
                }
                return _instance;
            }
        }
        #endregion


        /// <summary>
        /// Raised only by FireMeetingLaunchedEvent, always with Ingoing set to true;
        /// AttachWindowsEvents adds the caller's handler.
        /// </summary>
        public event EventHandler<LaunchedMeetingData> MeetingLaunchedEvent;

        /// <summary>
        /// Raised by the handler that AttachCloseEvent installs, when a tracked window other than
        /// the user-share window has gone.
        /// </summary>
        public event EventHandler MeetingClosedEvent;

        /// <summary>
        /// Interface entry point. It forwards to HandleWindows and leaves activateVideo and
        /// fullScreen false, so no toolbar listener is attached and F11 is not sent.
        /// </summary>
        public bool Handle(int retry = 10, bool handled = false)
        {
            return HandleWindows(retry, handled);
        }

        /// <summary>
        /// Shares its name and empty parameter list with object.GetType, so on a TeamsAutomation
        /// reference this member hides the inherited one and returns the fixed conference type
        /// instead of a System.Type.
        /// </summary>
        public ConferenceSystemType GetType()
        {
            return ConferenceSystemType.Teams;
        }
        #region Teams handlers

        /// <summary>
        /// Returns if current application is supported for handling
        /// </summary>
        /// <param name="path">Path of the application</param>
        /// <param name="parameters">Parameters of the application</param>
        /// <returns>True if supported</returns>
        public bool CanHandle(string path, string parameters)
        {
            // Each string is lower-cased and searched: a path containing "teams.exe" or "msteams",
            // or a path or parameter list containing the web host, counts as supported. For
            // example, a path ending in "\Teams.exe" lowers to "...\teams.exe" and matches.
            return path.ToLower().Contains("teams.exe")
                || path.ToLower().Contains("msteams")
                || path.ToLower().Contains("teams.microsoft.com")
                || parameters.ToLower().Contains("teams.microsoft.com");
        }

        /// <summary>
        /// Retries by recursion. Each pass tries once to find and set up a conference window; if
        /// nothing was handled it sleeps one second and calls itself with retry minus one. A caller
        /// that passes videoConferenceHandled as true gets true back, since both variants start
        /// from that value, though the desktop variant still processes each window.
        /// </summary>
        public bool HandleWindows(int retry = 10, bool videoConferenceHandled = false, bool activateVideo = false, bool fullScreen = false)
        {
            Logger.Debug($"TeamsAutomation.HandleWindows retries: {retry}");

            if (_configuration.UseDesktopClient)
            {
                // An existing picture-in-picture window counts as already handled, so in that case
                // no conference window is looked up or moved.
                if (HasDesktopPipWindow())
                {
                    // Handled
                    videoConferenceHandled = true;
                }
                else
                {
                    videoConferenceHandled = HandleWindowsDesktop(videoConferenceHandled, activateVideo, fullScreen);
                }
            }
            else
            {
                videoConferenceHandled = HandleWindowsWeb(videoConferenceHandled, fullScreen);
            }

            // Example: with retry 10 and no window found, the calls run with 10, 9, … 0, so there
            // are 11 attempts and 10 one-second sleeps; the call with 0 returns false after its
            // attempt.
            if (!videoConferenceHandled && retry > 0)
            {
                Thread.Sleep(1000);
                return HandleWindows(--retry, videoConferenceHandled, activateVideo, fullScreen);
            }

            if (videoConferenceHandled)
            {
                // The process monitor keep-alive is switched off only after success; after a
                // failure it keeps its current value.
                MonitoredProcessService.KeepAliveVideoConferenceMonitoring = false;
            }

            return videoConferenceHandled;
        }

        public void PressCameraButton()
        {
            Logger.Debug("TeamsAutomation.PressCameraButton");

            // Desktop mode sends Ctrl+Shift+O to the meeting window, or invokes the video button
            // in a picture-in-picture page; browser mode sends Ctrl+2 to the meeting tab.
            if (_configuration.UseDesktopClient)
            {
                PressDesktopCameraButton();
            }
            else
            {
                PressWebCameraButton();
            }
        }

        public void PressShareButton(bool activate, int monitorIndex = 0, Action onComplete = null)
        {
            // The timestamp is updated before the state check below, so a call that turns out to
            // be a no-op still starts a new 2-second window, and a quick second call is dropped.
            if (DateTime.Now.Subtract(_lastShare).TotalSeconds < 2) return;
            _lastShare = DateTime.Now;

            Logger.Debug($"TeamsAutomation.PressShareButton({activate})");
            
            // Asking to start while a share is running, or to stop while none is, returns without
            // pressing anything. For example, activate true with IsShareRunning true only logs and
            // returns.
            var isRunning = IsShareRunning();
            if (isRunning == activate) {
                Logger.Debug($"Share already in the {isRunning} state");
                return;
            }

            // In both variants onComplete runs only on the start path, after the share source has
            // been chosen; stopping never calls it.
            if (_configuration.UseDesktopClient)
            {
                PressDesktopShareButton(activate, onComplete);
            }
            else
            {
                PressWebShareButton(activate, onComplete);
            }
        }

        public void PressRecordingButton(Action onComplete = null)
        {
            // Same 2-second throttle as PressShareButton, with its own timestamp, so a share press
            // and a recording press do not block each other.
            if (DateTime.Now.Subtract(_lastRec).TotalSeconds < 2) return;
            _lastRec = DateTime.Now;

            Logger.Debug($"TeamsAutomation.PressRecordingButton");
            if (_configuration.UseDesktopClient)
            {
                PressDesktopRecordingButton(onComplete);
            }
            else
            {
                PressWebRecordingButton(onComplete);
            }
        }

        /// <summary>
        /// Belongs to the latest delayed pop-out or stop-share press started by the
        /// structure-changed handlers. Each new event cancels and replaces it, and CloseWindows
        /// cancels it and clears it.
        /// </summary>
        private CancellationTokenSource clientShareCTS;

        public void CloseWindows()
        {
            // Cancelling ends the pending Task.Delay before its 700 ms have passed, so the delayed
            // button press does not run against windows that are being closed.
            clientShareCTS?.Cancel();
            clientShareCTS?.Dispose();
            clientShareCTS = null;

            // Desktop mode posts a close to every visible window of the desktop process; browser
            // mode closes only the browser windows whose document belongs to the web host.
            if (_configuration.UseDesktopClient)
            {
                CloseDesktopWindows();
            }
            else
            {
                CloseWebWindows();
            }
        }

        /// <summary>
        /// Uses the given MeetingState for the time slot, title and attendees, falling back to now,
        /// now plus durationInMinutes and the default instant title. It asks the calendar service
        /// to create an online meeting, and all follow-up work happens in the callback, not when
        /// this method returns.
        /// </summary>
        public void CreateInstantMeeting(string defaultPath, 
            ISystemResourceService systemResourceService, 
            ICalendarSharingService calendarService, 
            MeetingState meeting, 
            int durationInMinutes, 
            bool passiveMonitor,
            int freeRoomDelay, 
            Action<string, string> callbackUpdateMeeting = null)
        {
            // Example: with meeting null and durationInMinutes 30, start is now and end is 30
            // minutes later, taken from two separate DateTime.Now reads.
            DateTime start = meeting?.TimeSlot?.StartDate ?? DateTime.Now;
            DateTime end = meeting?.TimeSlot?.EndDate ?? DateTime.Now.AddMinutes(durationInMinutes);
            string title = meeting?.Title ?? VersionPropertiesDefinition.Instance.InstantMeetingString;
            // Null when meeting or its attendee list is null; it is passed on as-is to the
            // calendar service.
            var attendeesList = meeting?.Attendees?.Select(a => a.Id).ToList();

            calendarService.CreateTeamsInstantMeeting(start, end, title, attendeesList, (id, onlineMeetingUrl) =>
            {
                // With a meeting URL, a new MeetingState replaces the captured meeting and is
                // launched online, and the callback receives the created id and URL.
                if (!string.IsNullOrWhiteSpace(onlineMeetingUrl))
                {
                    meeting = new MeetingState(meeting?.Id, onlineMeetingUrl, ConferenceSystemType.Teams, VersionPropertiesDefinition.Instance.ReservationInstantString, VersionPropertiesDefinition.Instance.InstantMeetingString, freeRoomDelay);
                    systemResourceService.LaunchOnlineMeeting(meeting, true, String.Empty, false, passiveMonitor);

                    callbackUpdateMeeting?.Invoke(id, onlineMeetingUrl);
                }
                else
                {
                    // Without a URL, defaultPath is launched as the primary session application if
                    // one is given. The callback then receives empty strings for both id and URL.
                    if (!string.IsNullOrEmpty(defaultPath))
                    {
                        systemResourceService.LaunchSessionApplicationAsync(meeting?.Id, defaultPath, "", "", false, true, ApplicationType.Primary, false, true, passiveMonitor);
                    }

                    callbackUpdateMeeting?.Invoke(string.Empty, string.Empty);
                }
            });
        }

        public void ResetStates()
        {
            // Only the launched-event throttle is cleared; the share and recording timestamps,
            // tracked windows and share-window data stay as they are.
            _lastLaunchedEvent = DateTime.MinValue;
        }

        /// <summary>
        /// Must be called before any other member, because it stores the screen layout and
        /// configuration that the rest of the class reads, and it subscribes the given handlers.
        /// Each call adds another subscription to the events and hooks.
        /// </summary>
        public void AttachWindowsEvents(List<ScreenDefinition> screenDefinitions, 
            IWhiteboardInteractionService whiteboardInteractionService, 
            EventHandler<LaunchedMeetingData> meetingLaunched, EventHandler meetingClosed, object configuration = null)
        {
            _screenDefinitions = screenDefinitions;
            // A direct cast: a configuration object of another type throws InvalidCastException,
            // and a null one leaves _configuration null, so the UseDesktopClient read below
            // throws.
            _configuration = (TeamsAutomationConfiguration)configuration;

            this.MeetingLaunchedEvent += meetingLaunched;
            this.MeetingClosedEvent += meetingClosed;
            
            // Window position and size changes from the global hook run Default_WindowRectChanged,
            // which re-maximizes tracked windows that have been restored.
            WindowsHook.Default.WindowRectChanged += Default_WindowRectChanged;

            if (_configuration.UseDesktopClient)
            {
                // Listens for windows opened as direct children of the desktop root, so the
                // desktop client's meeting, pre-join and notification windows are handled in
                // AutomationWindowOpenEvent as soon as they appear.
                UIAComWrapper.Automation.AddAutomationEventHandler(WindowPattern.WindowOpenedEvent, UIAComWrapper.AutomationElement.RootElement, global::Interop.UIAutomationClient.TreeScope.TreeScope_Children,
                    new AutomationEventHandler(AutomationWindowOpenEvent));
            }
            else
            {
                // Browser version is used, so kill the desktop client
                ProcessExtensions.TryKillProcessTree("teams.exe");
            }
        }

        public bool IsShareRunning()
        {
            // Desktop mode checks for a window with class name "ScreenBorderWindow"; browser mode
            // looks for a window titled with the web host that is more than six times wider than
            // it is tall.
            if (_configuration.UseDesktopClient)
            {
                return IsDesktopShareRunning();
            }
            else
            {
                return IsWebShareRunning();
            }
        }
        #endregion

        #region Private handlers

        private async void Default_WindowRectChanged(object sender, WindowEventArgs e)
        {
            // Acts only for handles that are still valid windows and were registered by
            // AttachCloseEvent; every other window change is ignored.
            if (Interop.IsWindow(e.Handler)
              && attachedClosedWindows.Contains(e.Handler)) {
                // The half-second wait lets the window settle after a move or restore before its
                // state is read. The visibility check after the delay also filters out a handle
                // that vanished meanwhile.
                await Task.Delay(500);

                // Maximize windows that are neither minimized nor maximized
                if (Interop.IsWindowVisible(e.Handler)
                  && !Interop.IsIconic(e.Handler) && !Interop.IsZoomed(e.Handler)) {
                    // As a result, a tracked window that the user restores to normal size is
                    // maximized again shortly after, while minimized windows are left alone.
                    Interop.ShowWindow(e.Handler, ShowWindowCommands.Maximize);
                }
            }
        }

        private void FireMeetingLaunchedEvent()
        {
            // Example: a launch at t=0 fires, a second at t=7 s is dropped, and one at t=12 s
            // fires again.
            if (DateTime.Now.Subtract(_lastLaunchedEvent).TotalSeconds < 10) return;
            _lastLaunchedEvent = DateTime.Now;

            // Only AutomationWindowOpenEvent calls this, after a notification window opened within
            // the previous 20 seconds, which is why Ingoing is fixed to true.
            MeetingLaunchedEvent?.Invoke(this, new LaunchedMeetingData() { ConferenceSystem = ConferenceSystemType.Teams, Ingoing = true });
        }

        private void AttachCloseEvent(AutomationElement element, IntPtr hWnd)
        {
            // At most one close handler is attached per handle; the handle joins the set before
            // the handler is registered.
            if (attachedClosedWindows.Contains(hWnd)) {
                return;
            }

            attachedClosedWindows.Add(hWnd);
            // The scope is the element alone, so only this window's own closing starts the
            // handler.
            UIAComWrapper.Automation.AddAutomationEventHandler(WindowPattern.WindowClosedEvent, element, global::Interop.UIAutomationClient.TreeScope.TreeScope_Element,
                new AutomationEventHandler((sx, ex) => {
                    try {
                        // Acts only when the handle is no longer a valid window and was still in
                        // the set. Remove returns false for any repeated notification, so each
                        // tracked window gives at most one outcome.
                        if (!Interop.IsWindow(hWnd) && attachedClosedWindows.Remove(hWnd)) {
                            // When the closed window is the recorded user-share window, only
                            // LastStop is stamped, which blocks a pop-out press for 2 seconds. Any
                            // other tracked window closing counts as the meeting closing.
                            if (hWnd == _lastUserShareContentData.WindowHandle) {
                                _lastUserShareContentData.LastStop = DateTime.Now;
                            }
                            else {
                                MeetingClosedEvent?.Invoke(this, EventArgs.Empty);
                            }
                        }
                    }
                    catch (Exception e) {
                        // The exception is logged and not rethrown, so a failure stays inside the
                        // automation callback.
                        Logger.Error(e, "TeamsAutomation.WindowClose");
                    }
                }));
        }

        #region Teams scheduled

        private void MoveToConferenceScreen(AutomationElement windowElement, IntPtr hWnd)
        {
            // The order matters: restoring to normal lets the helper move the window to the
            // Primary application screen, and it is then maximized there and brought to the front.
            Interop.ShowWindow(hWnd, ShowWindowCommands.Normal);
            WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Primary, false, WindowAlignmentEnum.VideoConferenceSecondScreen);
            Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
            Interop.SetForegroundWindow(hWnd);
        }

        private void MoveToMainScreen(AutomationElement windowElement, IntPtr hWnd)
        {
            // Same sequence as MoveToConferenceScreen, but the target is the screen for the
            // Secondary application type; this is used for the window that shows separately shared
            // content.
            Interop.ShowWindow(hWnd, ShowWindowCommands.Normal);
            WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Secondary, false, WindowAlignmentEnum.VideoConferenceSecondScreen);
            Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
            Interop.SetForegroundWindow(hWnd);
        }

        private bool HandleWindowsWeb(bool videoConferenceHandled, bool fullScreen)
        {
            // Looks for a browser document whose value contains "pre-join-calling" or
            // "modern-calling". The first match is moved to the conference screen, gets a close
            // handler and can be switched to full screen with F11.
            using (var procMon = new ProcessMonitorWrapperEx("chrome"))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    // After one window has been handled, the next callback cancels the enumeration
                    // instead of handling a second window; a true argument therefore skips every
                    // window.
                    if (videoConferenceHandled)
                    {
                        procMon.Cancel();
                        return;
                    }

                    if (windowElement != null)
                    {
                        var docElement = GetWebDocumentElement(windowElement, hWnd);
                        if (docElement != null)
                        {
                            // The document value is read twice. A value containing either marker
                            // counts, whether the page is the pre-join screen or the meeting
                            // itself.
                            if (docElement.TryGetValue().Contains("pre-join-calling") || docElement.TryGetValue().Contains("modern-calling"))
                            {
                                Logger.Debug("OnTeamsPreconference pre-join-calling found");

                                MoveToConferenceScreen(windowElement, hWnd);
                                AttachCloseEvent(windowElement, hWnd);

                                if (fullScreen)
                                {
                                    // The short wait lets the moved window take the foreground
                                    // before F11 is sent, because the key goes to whichever window
                                    // has focus.
                                    Thread.Sleep(500);
                                    KeySimulatorService.Default.KeyPress(Interop.VirtualKeys.VK_F11);
                                }

                                videoConferenceHandled = true;
                            }
                        }
                    }
                });
            }

            return videoConferenceHandled;
        }

        public bool IsWebShareRunning()
        {
            bool found = false;
            // Stops at the first browser window that IsWebSharingWindow accepts; no window is
            // moved or focused.
            using (var procMon = new ProcessMonitorWrapperEx("chrome"))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (found)
                    {
                        procMon.Cancel();
                        return;
                    }

                    if(IsWebSharingWindow(windowElement, hWnd))
                    {
                        found = true;
                        procMon.Cancel();
                    }
                });
            }

            return found;
        }

        private AutomationElement GetWebDocumentElement(AutomationElement windowElement, IntPtr hWnd)
        {
            // Returns the first Document descendant only when its value contains the web host,
            // ignoring case. A destroyed handle, a null element, a missing document or any other
            // site gives null.
            if (!Interop.IsWindow(hWnd))
            {
                return null;
            }

            if (windowElement == null)
            {
                return null;
            }

            var docElement = windowElement.FindFirstDescendant(null, null, ControlType.Document, null);
            if (docElement == null)
            {
                // A minimized window may expose no document, so it is restored and searched once
                // more. A window that is not minimized and has no document gets no second try. A
                // window restored here stays restored.
                if (Interop.IsIconic(hWnd))
                {
                    // Try to open minimized window
                    Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                    docElement = windowElement.FindFirstDescendant(null, null, ControlType.Document, null);
                }
            }

            if (docElement != null)
            {
                // A document exposed under this name gets GetAccessibility called on the window
                // handle before its value is checked.
                if (docElement.HasName("Chrome Legacy Window"))
                {
                    Logger.Debug("Chrome Legacy Window");
                    docElement.GetAccessibility(hWnd);
                }

                if (docElement.TryGetValue().Contains("teams.microsoft.com", StringComparison.OrdinalIgnoreCase))
                {
                    return docElement;
                }
            }

            return null;
        }

        public void CloseWebWindows()
        {
            using (var procMon = new ProcessMonitorWrapperEx("chrome"))
            {
                // Every matching window gets WM_CLOSE, not only the first, and non-matching
                // windows are skipped.
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (GetWebDocumentElement(windowElement, hWnd) == null)
                    {
                        return;
                    }

                    Logger.Debug("TeamsAutomation.CloseWebWindows \"" + windowElement.Current.Name + "\"");
                    Interop.SendMessageM(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                });
            }
        }

        private void PressWebCameraButton()
        {
            using (var procMon = new ProcessMonitorWrapperEx("chrome"))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    // Only the first window with a web-host document is used: it is maximized if
                    // minimized, brought to the front, sent Ctrl+2, and the enumeration is
                    // cancelled.
                    if (GetWebDocumentElement(windowElement, hWnd) != null)
                    {
                        Logger.Debug("Found window: " + windowElement.Current.Name);

                        // Show and activate main window
                        if (Interop.IsIconic(hWnd))
                        {
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
                        }

                        Interop.SetForegroundWindow(hWnd);

                        KeySimulatorService.Default.Focus(hWnd)
                            .Ctrl().KeyPress(Interop.VirtualKeys.VK_2);

                        Logger.Debug("Sent Ctrl+2");
                        procMon.Cancel();
                    }
                });
            }
        }

        private void PressWebShareButton(bool activate, Action onComplete)
        {
            // Set once a press has succeeded, so the remaining callbacks cancel the enumeration
            // and return.
            bool completed = false;

            using (var procMon = new ProcessMonitorWrapperEx("chrome"))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (completed)
                    {
                        procMon.Cancel();
                        return;
                    }

                    // Hardcoded
                    if (!activate)
                    {
                        if (IsWebSharingWindow(windowElement, hWnd))
                        {
                            var buttonElements = windowElement.FindAllDescendants(null, null, ControlType.Button, null)?.ToList();
                            var butonEl = buttonElements?.FirstOrDefault();
                            if (butonEl != null)
                            {
                                if (butonEl.Invoke())
                                {
                                    Logger.Debug("Button invoked \"" + butonEl.Current.Name + "\"");
                                    completed = true;
                                }
                            }

                            procMon.Cancel();
                        }

                        return;
                    }

                    // Hardcoded
                    var docElement = GetWebDocumentElement(windowElement, hWnd);
                    if (docElement != null)
                    {
                        Logger.Debug("Found window: " + windowElement.Current.Name);

                        // Show and activate main window
                        if (Interop.IsIconic(hWnd))
                        {
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
                        }

                        Interop.SetForegroundWindow(hWnd);

                        Logger.Debug("Send Ctrl+3");
                        KeySimulatorService.Default.Focus(hWnd)
                            .Ctrl().KeyPress(Interop.VirtualKeys.VK_3);

                        if (activate)
                        {
                            var entryTime = DateTime.Now;
                            // Polls every 500 ms for up to 6 seconds, about 12 tries; the picker
                            // is searched again on each try because it appears only after the
                            // shortcut.
                            while (DateTime.Now - entryTime < TimeSpan.FromSeconds(6))
                            {
                                System.Threading.Thread.Sleep(500);

                                // The last Custom child of the window is taken as the picker
                                // frame.
                                var frameChildrens = windowElement.FindAllChildren(null, null, ControlType.Custom, null);
                                var frameElement = frameChildrens?.LastOrDefault();
                                if (frameElement != null)
                                {
                                    var tabElements = frameElement.FindAllDescendants(null, null, ControlType.TabItem, null)?.ToList();
                                    var tabElement = tabElements?.FirstOrDefault();
                                    if (tabElement != null)
                                    {
                                        // Selects the first tab, then reads the frame's buttons;
                                        // the first button is the candidate source.
                                        if (tabElement.DoDefaultAction())
                                        {
                                            Logger.Debug("Selected tab \"" + tabElement.Current.Name + "\"");

                                            var buttonElements = frameElement.FindAllDescendants(null, null, ControlType.Button, null)?.ToList();
                                            var buttonElement = buttonElements?.FirstOrDefault();
                                            // New Teams design, first click screen button
                                            if (IsShareScreenButton(buttonElement))
                                            {
                                                tabElement = tabElements?.LastOrDefault();
                                                if (tabElement?.DoDefaultAction() == true)
                                                {
                                                    Logger.Debug("Selected tab \"" + tabElement.Current.Name + "\"");
                                                    buttonElements = frameElement.FindAllDescendants(null, null, ControlType.Button, null)?.ToList();
                                                    buttonElement = buttonElements?.FirstOrDefault();
                                                }
                                            }

                                            if (buttonElement?.Invoke() == true)
                                            {
                                                Logger.Debug("Select screen \"" + buttonElement.Current.Name + "\"");
                                                Thread.Sleep(500);

                                                // Turns on the first checkbox in the frame, if there
                                                // is one, before the confirm button is pressed.
                                                var checkBox = frameElement.FindFirstDescendant(null, null, ControlType.CheckBox, null);
                                                if (checkBox != null)
                                                    checkBox.ToggleOn();

                                                Thread.Sleep(500);

                                                // Picks the second-to-last button of the current
                                                // list. Example: with 5 buttons, Skip(3) gives index
                                                // 3. With one button, Skip(-1) returns the whole
                                                // list, so index 0 is taken.
                                                buttonElement = buttonElements.Skip(buttonElements.Count - 2)?.FirstOrDefault();
                                                if (buttonElement?.Invoke() == true)
                                                {
                                                    if (buttonElement != null)
                                                    {
                                                        buttonElement.Invoke();
                                                    }

                                                    // onComplete runs only after the confirm button was
                                                    // invoked. If the 6 seconds run out first, the
                                                    // method returns with completed still false and the
                                                    // enumeration goes on to the next window.
                                                    onComplete?.Invoke();

                                                    completed = true;
                                                    procMon.Cancel();
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            return;
                        }

                        completed = true;
                        procMon.Cancel();
                    }
                });
            }
        }

        private bool IsShareScreenButton(AutomationElement buttonScreen)
        {
            // Heuristic: a button less than 200 px tall counts as a screen tile; null gives false.
            if (buttonScreen == null) return false;
            var rect = buttonScreen.Current.BoundingRectangle;
            return rect.Height < 200;
        }

        private void PressWebRecordingButton(Action onComplete)
        {
            // Hardcoded
            using (var procMon = new ProcessMonitorWrapperEx("chrome"))
            {
                // Uses the first meeting browser window: it opens the "more" menu by automation
                // id, waits for an enabled recording item, invokes it and then tries to confirm a
                // dialog. The enumeration is cancelled after that window whatever the outcome.
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    var docElement = GetWebDocumentElement(windowElement, hWnd);
                    if (docElement != null)
                    {
                        Logger.Debug("Found window: " + windowElement.Current.Name);

                        // Show and activate main window
                        if (Interop.IsIconic(hWnd))
                        {
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
                        }
                        Interop.SetForegroundWindow(hWnd);
                        Thread.Sleep(500);

                        var moreButton = docElement.GetTreeWalkerFirstDescendant(10,
                            el => string.Equals(el.Current.AutomationId, "callingButtons-showMoreBtn", StringComparison.OrdinalIgnoreCase) ? el : null);
                        if (moreButton?.Invoke() == true)
                        {
                            Logger.Debug("More button invoked: " + moreButton.Current.Name);

                            AutomationElement recButton = null;
                            var entryTime = DateTime.Now;
                            // Polls every 500 ms for up to 3 seconds, about six tries, and stops
                            // early once the item is enabled. An item that was found but stayed
                            // disabled remains in recButton after the loop.
                            while (DateTime.Now - entryTime < TimeSpan.FromSeconds(3))
                            {
                                Thread.Sleep(500);

                                recButton = docElement.FindFirstDescendant(null, null, ControlType.MenuItem, "recording-button");
                                if (recButton != null)
                                {
                                    if (recButton.Current.IsEnabled) break;
                                }
                            }

                            if (recButton != null)
                            {
                                // onComplete runs as soon as the recording item is invoked, before
                                // any dialog is confirmed.
                                if (recButton.Current.IsEnabled && recButton?.Invoke() == true)
                                {
                                    Logger.Debug("Recording button invoked: " + recButton.Current.Name);
                                    onComplete?.Invoke();

                                    entryTime = DateTime.Now;
                                    // For up to 5 seconds, looks for a Custom element with ARIA
                                    // role "dialog" and invokes its last button, stopping after
                                    // the first successful invoke.
                                    while (DateTime.Now - entryTime < TimeSpan.FromSeconds(5))
                                    {
                                        Thread.Sleep(500);

                                        var dialog = docElement.FindAllDescendants(null, null, ControlType.Custom, null).Where(c => c.Current.AriaRole == "dialog")?.FirstOrDefault();
                                        if (dialog?.FindAllDescendants(null, null, ControlType.Button, null)?.LastOrDefault()?.Invoke() == true) break;
                                    }
                                }
                                else
                                {
                                    // When the item exists but is disabled, the more button is
                                    // invoked again instead of the item.
                                    Logger.Debug("Recording button not enabled");
                                    moreButton?.Invoke();
                                }
                            }
                            else
                            {
                                Logger.Debug("Recording button not found");
                            }
                        }
                        else
                        {
                            Logger.Debug("More button not found");
                        }
                        procMon.Cancel();
                    }
                });
            }
        }

        private bool IsWebSharingWindow(AutomationElement windowElement, IntPtr hWnd)
        {
            // A browser window counts as the sharing bar when its title contains the web host and
            // its width divided by 6 exceeds its height. Example: 600×80 gives 100 > 80, true;
            // 1920×1080 gives 320 < 1080, false.
            if (windowElement != null && windowElement.Current.Name?.Contains("teams.microsoft.com", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Powerpoint large shares window size is zero for some reason, check additional button
                var rect = windowElement.Current.BoundingRectangle.Size;
                // A zero-size window with exactly one button is shown without activation and
                // measured again. If it is still 0×0, 0/6 > 0 is false and it is not taken as a
                // sharing bar.
                if (rect.Width == 0 && rect.Height == 0 && windowElement.FindAllDescendants(null, null, ControlType.Button, null).ToList().Count == 1)
                {
                    Interop.ShowWindow(hWnd, ShowWindowCommands.ShowNoActivate);
                    rect = windowElement.Current.BoundingRectangle.Size;
                }

                if (rect.Width / 6 > rect.Height)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region Teams desktop
        /// <summary>
        /// Runs for each new top-level window but acts only for a process named "teams". After a
        /// 500 ms wait, the document value, found in up to five one-second tries, decides the kind:
        /// notification, meeting ("multi-window") or pre-join. Being async void, every exception is
        /// caught and logged here.
        /// </summary>
        private async void AutomationWindowOpenEvent(object sender, AutomationEventArgs e)
        {
            try
            {
                AutomationElement windowElement = sender as AutomationElement;
                if (windowElement != null)
                {
                    var hWnd = new IntPtr(windowElement.Current.NativeWindowHandle);
                    // GetProcessById throws when the process has already exited; the catch below
                    // logs it.
                    var proc = Process.GetProcessById(windowElement.Current.ProcessId);
                    if (proc.ProcessName.Equals("teams", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Debug("AutomationWindowOpenEvent window name: " + windowElement.Current.Name);
                        await Task.Delay(500);
                        // Message processing is pumped after the delay before the document is
                        // searched.
                        System.Windows.Forms.Application.DoEvents();

                        var docElement = FindDesktopDocumentElement(windowElement, hWnd, 5);
                        if (docElement != null)
                        {
                            var docValue = docElement.TryGetValue() ?? string.Empty;

                            // A notification goes to a left or right secondary screen, and its
                            // time is kept so that a meeting window opening within 20 seconds
                            // counts as an incoming call.
                            if (docValue.Contains("notifications"))
                            {
                                Logger.Debug("AutomationWindowOpenEvent notification open");

                                WindowsHelper.MoveWindowToScreenByScreenType(hWnd, _screenDefinitions, ScreenDefinitionType.SecondaryRight | ScreenDefinitionType.SecondaryLeft);
                                _lastIngoingCall = DateTime.Now;
                            }
                            else if (docValue.Contains("multi-window"))
                            {
                                //Picture in Picture shown if re-opening meeting with already opened sharing
                                //Sharing opens another window which shouldn't be moved to the primary screen to keep it at secondary i.e. adding secondary screen
                                if (!IsPipWindow(windowElement))
                                {
                                    Logger.Debug("AutomationWindowOpenEvent conference window open");

                                    // A new meeting window counts as the separate share-content
                                    // window when another non-PiP meeting window already exists
                                    // and either a pop-out was pressed under 3 seconds ago or this
                                    // document walk yields at most 15 elements. Example: an
                                    // existing meeting plus a new window with 12 elements gives a
                                    // share window.
                                    if (HasOtherMultiWindow(hWnd) && (DateTime.Now.Subtract(_lastUserShareContentData.LastStart).TotalSeconds < 3
                                      || docElement.GetTreeWalkerDescendants(100, el => el).Count() <= 15))
                                    {
                                        Logger.Debug("Share window found");
                                        _lastUserShareContentData.LastStart = DateTime.Now;
                                        _lastUserShareContentData.WindowHandle = hWnd;

                                        // The share window goes to the Secondary application
                                        // screen and gets a structure listener; when its children
                                        // are invalidated, a stop-share press is scheduled.
                                        MoveToMainScreen(windowElement, hWnd);

                                        UIAComWrapper.Automation.AddStructureChangedEventHandler(docElement, global::Interop.UIAutomationClient.TreeScope.TreeScope_Children, OnUserShareContentStructureChanged);
                                    }
                                    else
                                    {
                                        // Otherwise the window is the meeting itself and goes to
                                        // the conference screen.
                                        MoveToConferenceScreen(windowElement, hWnd);
                                    }
                                    Interop.SetForegroundWindow(hWnd);
                                    AttachCloseEvent(windowElement, hWnd);
                                    
                                    // Blocks this handler for up to 4 seconds while it tries to
                                    // press the join button.
                                    PerformDesktopJoinNow(docElement);

                                    // The launch event fires only for meetings that follow a
                                    // notification within 20 seconds; other meetings open without
                                    // it.
                                    if (DateTime.Now.Subtract(_lastIngoingCall).TotalSeconds < 20)
                                    {
                                        FireMeetingLaunchedEvent();
                                    }
                                }
                            }
                            else if (docValue.Contains("pre-join-calling"))
                            {
                                Logger.Debug("AutomationWindowOpenEvent pre join conference window open");

                                MoveToConferenceScreen(windowElement, hWnd);
                                Interop.SetForegroundWindow(hWnd);
                                AttachCloseEvent(windowElement, hWnd);

                                // The first Edit field gets the computer name, and only then is
                                // the pre-join button pressed; nothing is pressed if the field is
                                // missing or the value cannot be set.
                                var inputElement = docElement.FindFirstDescendant(null, null, ControlType.Edit, null);
                                if (inputElement != null)
                                {
                                    if(inputElement.SetValue(ComputerHelper.ExtractComputerName()))
                                    {
                                        Logger.Debug("Fill the requested name");
                                        PerformDesktopPreJoinNow(docElement);
                                    }
                                    else
                                    {
                                        Logger.Debug("Failed to fill the requested name");
                                    }
                                }
                                else
                                {
                                    Logger.Debug("Requested name field not found");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutomationWindowOpenEvent");
            }
        }
        private AutomationElement FindDesktopDocumentElement(AutomationElement windowElement, IntPtr hWnd, int retry)
        {
            // Retries by recursion, blocking the caller: retry 5 means up to five lookups, each
            // failure followed by a one-second sleep, so about 5 seconds before null. Zero or less
            // returns null at once.
            if (retry <= 0) return null;
            var docElement = GetDesktopDocumentElement(windowElement, hWnd);
            if (docElement != null) return docElement;
            Thread.Sleep(1000);
            return FindDesktopDocumentElement(windowElement, hWnd, --retry);
        }

        private AutomationElement GetDesktopDocumentElement(AutomationElement windowElement, IntPtr hWnd)
        {
            if (!Interop.IsWindow(hWnd))
            {
                return null;
            }

            if (windowElement == null)
            {
                return null;
            }

            // Only windows that pass HasClassName("Chrome_WidgetWin") are searched. Any non-empty
            // document value is accepted, unlike the web variant, so callers decide from the
            // value's content.
            if (!windowElement.HasClassName("Chrome_WidgetWin"))
            {
                return null;
            }

            var docElement = windowElement.FindFirstDescendant("Chrome_RenderWidgetHostHWND", null, ControlType.Document, null);
            if (docElement == null)
            {
                // The window stored as teamsRoomWindow is never restored here, so it stays hidden
                // even when minimized.
                if (teamsRoomWindow != hWnd)
                {
                    if (Interop.IsIconic(hWnd))
                    {
                        // Try to open minimized window
                        Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                        docElement = windowElement.FindFirstDescendant("Chrome_RenderWidgetHostHWND", null, ControlType.Document, null);
                    }
                }
            }

            if (docElement != null)
            {
                if (docElement.HasName("Chrome Legacy Window"))
                {
                    Logger.Debug("Chrome Legacy Window");
                    docElement.GetAccessibility(hWnd);
                }

                if (!string.IsNullOrEmpty(docElement.TryGetValue()))
                {
                    return docElement;
                }
            }

            return null;
        }

        private bool HandleWindowsDesktop(bool videoConferenceHandled, bool activateVideo, bool fullScreen)
        {
            using (var procMon = new ProcessMonitorWrapperEx("teams"))
            {
                // Calls PerformDesktopTeamsWindows on every visible window and never cancels, so
                // several windows can count in one pass, and F11 can be sent once per match.
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (PerformDesktopTeamsWindows(windowElement, hWnd, activateVideo))
                    {
                        videoConferenceHandled = true;

                        if (fullScreen)
                        {
                            // The 300 ms pause comes before F11, which goes to whichever window
                            // has focus.
                            Thread.Sleep(300);
                            KeySimulatorService.Default.KeyPress(Interop.VirtualKeys.VK_F11);
                        }
                    }
                });
            }

            return videoConferenceHandled;
        }

        public bool IsDesktopShareRunning()
        {
            bool found = false;
            using (var procMon = new ProcessMonitorWrapperEx("teams"))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (found)
                    {
                        procMon.Cancel();
                        return;
                    }

                    // Sharing counts as running when any desktop window has class name
                    // "ScreenBorderWindow"; the first such window cancels the enumeration.
                    if (windowElement != null && windowElement.HasClassName("ScreenBorderWindow"))
                    {
                        found = true;
                        procMon.Cancel();
                    }
                });
            }

            return found;
        }

        public bool HasOtherMultiWindow(IntPtr exclude)
        {
            bool found = false;
            using (var procMon = new ProcessMonitorWrapperEx("teams"))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    // The excluded handle and PiP windows are skipped. Every other window may cost
                    // up to five one-second retries, so many windows without a document can block
                    // the caller for a long time.
                    if (exclude == hWnd) return;
                    if (IsPipWindow(windowElement)) return;

                    var docElement = FindDesktopDocumentElement(windowElement, hWnd, 5);
                    if (docElement != null)
                    {
                        var docValue = docElement?.TryGetValue() ?? string.Empty;
                        if (docValue.Contains("multi-window"))
                        {
                            found = true;
                            procMon.Cancel();
                            return;
                        }
                    }
                });
            }

            return found;
        }

        private bool PerformDesktopTeamsWindows(AutomationElement windowElement, IntPtr hWnd, bool activateVideo)
        {
            // Classifies one desktop window. It returns true for a sharing border window, a value
            // starting with "data:text/html", a PiP meeting window, or a meeting window that
            // already has a microphone button. Pre-join, notification and all other pages return
            // false, so HandleWindows retries.
            var docElement = GetDesktopDocumentElement(windowElement, hWnd);
            var docValue = docElement?.TryGetValue();
            if (string.IsNullOrWhiteSpace(docValue))
            {
                return false;
            }

            // Logs at most the first 200 characters of the document value.
            Logger.Debug("PerformDesktopTeamsWindows window value: " + ((docValue.Length > 200) ? docValue.Substring(0, 200) : docValue));

            if (windowElement.HasClassName("ScreenBorderWindow"))
            {
                Logger.Debug("Sharing active");
                return true;
            }

            if (docValue.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase)) {
                Logger.Debug("Picture in Picture found");
                return true;
            }

            if (docValue.Contains("multi-window"))
            {
                if (!IsPipWindow(windowElement))
                {
                    var toolbar = docElement.GetTreeWalkerFirstDescendant(10,
                                        el => string.Equals(el.Current.AutomationId, "microphone-button", StringComparison.OrdinalIgnoreCase) ? el : null);

                    if (toolbar != null)
                    {
                        // With video activation requested and a Secondary screen present, a
                        // structure listener goes on the enclosing toolbar, so each child added
                        // there schedules a delayed pop-out press.
                        if (activateVideo && _screenDefinitions.Any(s => s.ScreenType == ScreenDefinitionType.Secondary))
                        {
                            var popup = toolbar.GetTreeWalkerFirstParent(el => el.Current.ControlType == ControlType.ToolBar ? el : null);
                            if (popup != null)
                            {
                                Logger.Debug("ToolBarStructureChanged attached");
                                UIAComWrapper.Automation.AddStructureChangedEventHandler(popup, global::Interop.UIAutomationClient.TreeScope.TreeScope_Children, OnToolBarStructureChanged);
                            }
                        }

                        Logger.Debug("Conference active");
                        return true;
                    }
                }
                else
                {
                    Logger.Debug("Pip window found");
                    return true;
                }

                // A meeting window without a microphone button yet returns false, so HandleWindows
                // retries.
                return false;
            }


            if (docValue.Contains("pre-join-calling"))
            {
                return false;
            }

            if (docValue.Contains("notifications"))
            {
                return false;
            }

            // A value containing "/_#/" gets its window hidden and remembered in teamsRoomWindow,
            // but does not count as handled.
            if (docValue.Contains("/_#/"))
            {
                Logger.Debug("Hide window: " + windowElement.Current.Name);
                Interop.ShowWindow(hWnd, ShowWindowCommands.Hide);
                teamsRoomWindow = hWnd;
                return false;
            }

            return false;
        }
      
        private void OnToolBarStructureChanged(object sender, StructureChangedEventArgs e)
        {
            try
            {
                var element = sender as AutomationElement;
                // Each added child cancels any pending press and schedules a new one. Additions
                // that arrive within 700 ms of each other therefore lead to a single press, which
                // runs 700 ms after the last of them. The returned task is not awaited.
                if (e.StructureChangeType == global::Interop.UIAutomationClient.StructureChangeType.StructureChangeType_ChildAdded)
                {
                    // Invoke move share content button
                    clientShareCTS?.Cancel();
                    clientShareCTS?.Dispose();
                    clientShareCTS = new CancellationTokenSource();
                    var ct = clientShareCTS.Token;
                    PerformInvokeMoveShareContentButtonAsync(element, ct);
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void OnUserShareContentStructureChanged(object sender, StructureChangedEventArgs e)
        {
            try
            {
                var element = sender as AutomationElement;
                // Same debounce on children-invalidated events of the share window, scheduling the
                // stop-share press instead.
                if (e.StructureChangeType == global::Interop.UIAutomationClient.StructureChangeType.StructureChangeType_ChildrenInvalidated)
                {
                    // Invoke stop share button
                    clientShareCTS?.Cancel();
                    clientShareCTS?.Dispose();
                    clientShareCTS = new CancellationTokenSource();
                    var ct = clientShareCTS.Token;
                    PerformInvokeStopShareContentButtonAsync(element, ct);
                }
            }
            catch (Exception ex)
            {
            }
        }

        private async Task<bool> PerformInvokeMoveShareContentButtonAsync(AutomationElement docElement, CancellationToken cancel)
        {
            try
            {
                // Nothing is pressed while the recorded share window still exists, or within 2
                // seconds of a share start or stop.
                if (_lastUserShareContentData.WindowHandle != IntPtr.Zero && Interop.IsWindow(_lastUserShareContentData.WindowHandle)) {
                    return false;
                }

                if (DateTime.Now.Subtract(_lastUserShareContentData.LastStart).TotalSeconds < 2) {
                    return false;
                }

                if (_lastUserShareContentData.LastStop != null
                    && DateTime.Now.Subtract(_lastUserShareContentData.LastStop.Value).TotalSeconds < 2) {
                    return false;
                }

                // Cancellation makes the delay throw; the catch below turns that into false
                // without pressing.
                await Task.Delay(700, cancel);
                if (docElement.FindFirstDescendant(null, null, ControlType.Button, "popout-content-button")?.Invoke() == true)
                {
                    // On success only LastStart is kept, so the new window that opens within 3
                    // seconds is recognized as the share window by AutomationWindowOpenEvent.
                    _lastUserShareContentData = new LastUserShareContentData() { LastStart = DateTime.Now };
                    return true;
                }
            }
            catch (Exception ex)
            {
            }

            return false;
        }

        private async Task<bool> PerformInvokeStopShareContentButtonAsync(AutomationElement docElement, CancellationToken cancel)
        {
            try
            {
                await Task.Delay(700, cancel);
                var children = docElement.FindAllDescendants(null, null, ControlType.Button, null);
                // Guard: a button is pressed only when the document has exactly four buttons and
                // the last one's nearest ancestor from the walker is the document itself;
                // otherwise nothing happens.
                if (children?.Count() == 4)
                {
                    // Ensure correct button is being pressed!!!
                    var targetButton = children.Last();
                    // The selector returns every element, so this is the first ancestor the helper
                    // visits.
                    var target = targetButton.GetTreeWalkerFirstParent(el => el);
                    if (target == docElement)
                    {
                        return targetButton.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return false;
        }

        private bool PerformDesktopJoinNow(AutomationElement docElement)
        {
            try
            {
                Logger.Debug("PerformDesktopJoinNow");
                var entryTime = DateTime.Now;
                // Polls every 500 ms for up to 4 seconds, about eight tries, for
                // "prejoin-join-button". It returns true on the first successful press and false
                // on timeout or error.
                while (DateTime.Now - entryTime < TimeSpan.FromSeconds(4))
                {
                    Thread.Sleep(500);

                    var btn = docElement.GetTreeWalkerFirstDescendant(10,
                        el => string.Equals(el.Current.AutomationId, "prejoin-join-button", StringComparison.OrdinalIgnoreCase) ? el : null);

                    if (btn == null)
                    {
                        Logger.Debug("Join button with name not found");
                    }

                    if (btn != null)
                    {
                        if (btn.Current.IsEnabled)
                        {
                            Logger.Debug("Join button found: " + btn.Current.Name);

                            // Toggle on settings
                            foreach (var checker in docElement.FindAllDescendants(null, null, ControlType.CheckBox, null).OrderBy(c => c.Current.BoundingRectangle.Top).ToList())
                            {
                                var result = checker.ToggleOn();
                                Logger.Debug($"Toggle on checkbox \"{checker.Current.Name}\", result: {result}");
                            }

                            if (btn.DoDefaultAction())
                            {
                                Logger.Debug("Join button invoked successfully");
                                return true;
                            }
                            else
                            {
                                Logger.Debug("Join button invoked failed");
                            }
                        }
                        else
                        {
                            Logger.Debug("Join button found but not enabled: " + btn.Current.Name);
                        }
                    }
                    else
                    {
                        Logger.Debug("Join button not found");
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, "PerformDesktopJoinNow");
            }

            return false;
        }

		private bool PerformDesktopPreJoinNow(AutomationElement docElement)
		{
            try
            {
                Logger.Debug("PerformDesktopPreJoinNow");
                var entryTime = DateTime.Now;
                // Same 4-second, 500 ms polling as PerformDesktopJoinNow. The candidate is the
                // first button with a non-blank name, read again on each try.
                while (DateTime.Now - entryTime < TimeSpan.FromSeconds(4))
                {
                    Thread.Sleep(500);

                    var btn = docElement.FindAllDescendants(null, null, ControlType.Button, null)?.Where(o => !string.IsNullOrWhiteSpace(o.Current.Name))?.ToList()?.FirstOrDefault();

                    if (btn != null)
                    {
                        if (btn.Current.IsEnabled)
                        {
                            Logger.Debug("Pre join button found: " + btn.Current.Name);

                            if (btn.DoDefaultAction())
                            {
                                Logger.Debug("Pre join button invoked successfully");
                                return true;
                            }
                            else
                            {
                                Logger.Debug("Pre join button invoke failed");
                            }
                        }
                        else
                        {
                            Logger.Debug("Pre join button found but not enabled: " + btn.Current.Name);
                        }
                    }
                    else
                    {
                        Logger.Debug("Pre join button not found");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "PerformDesktopPreJoinNow");
            }

			return false;
		}

		private void PressDesktopCameraButton()
        {
            using (var procMon = new ProcessMonitorWrapperEx("teams"))
            {
                // Stops at the first window that matches either case; all other windows are passed
                // over.
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (windowElement != null)
                    {
                        var docElement = GetDesktopDocumentElement(windowElement, hWnd);
                        if (docElement != null)
                        {
                            // For personal call window
                            var docValue = docElement.TryGetValue();
                            // docValue is non-empty here, because GetDesktopDocumentElement
                            // returns only documents with a non-empty value.
                            if (docValue.Contains("multi-window"))
                            {
                                Logger.Debug("Found window: " + windowElement.Current.Name);

                                // Show and activate main window
                                Interop.SetForegroundWindow(hWnd);

                                // A meeting window gets Ctrl+Shift+O as the camera press.
                                KeySimulatorService.Default.Focus(hWnd)
                                    .Ctrl().Shift().KeyPress(Interop.VirtualKeys.VK_O);

                                Logger.Debug("Sent Ctrl+Shift+O");
                                procMon.Cancel();
                            }
                            // For meeting scheduled window
                            else if (docValue.StartsWith("data:text/html"))
                            {
                                Logger.Debug("Found window: " + windowElement.Current.Name);

                                // Show and activate main window
                                Interop.SetForegroundWindow(hWnd);

                                // A picture-in-picture page has its "video-button" invoked instead
                                // of a shortcut.
                                var button = docElement.GetTreeWalkerFirstDescendant(10,
                                    el => string.Equals(el.Current.AutomationId, "video-button", StringComparison.OrdinalIgnoreCase) ? el : null);

                                if (button != null)
                                {
                                    if (button.Invoke())
                                    {
                                        Logger.Debug("Invoked success: " + button.Current.Name);
                                    }
                                    else
                                    {
                                        Logger.Debug("Video button not invoked");
                                    }
                                }
                                else
                                {
                                    Logger.Debug("Video button not found");
                                }

                                procMon.Cancel();
                                return;
                            }                            
                        }
                    }
                });
            }
        }

        private void PressDesktopRecordingButton(Action onComplete)
        {
            // Hardcoded
            using (var procMon = new ProcessMonitorWrapperEx("teams"))
            {
                // Works like the web variant but inside the first non-PiP desktop meeting window.
                // PiP windows return early, and the enumeration is cancelled after the first
                // meeting window whatever the outcome.
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    var docElement = GetDesktopDocumentElement(windowElement, hWnd);
                    var docValue = docElement?.TryGetValue() ?? string.Empty;
                    if (docElement != null && docValue.Contains("multi-window"))
                    {
                        if (IsPipWindow(windowElement)) return;
                        Logger.Debug("Found window: " + windowElement.Current.Name);

                        // Show and activate main window
                        if (Interop.IsIconic(hWnd))
                        {
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
                        }

                        Interop.SetForegroundWindow(hWnd);

                        var moreButton = docElement.GetTreeWalkerFirstDescendant(10,
                            el => string.Equals(el.Current.AutomationId, "callingButtons-showMoreBtn", StringComparison.OrdinalIgnoreCase) ? el : null);
                        if (moreButton?.Invoke() == true)
                        {
                            Logger.Debug("More button invoked: " + moreButton.Current.Name);

                            AutomationElement recodringButton = null;
                            AutomationElement recordingMenuButton = null;

                            var entryTime = DateTime.Now;
                            // Polls every 500 ms for up to 3 seconds for an enabled
                            // "recording-button" or "RecordingMenuControl-id". The loop stops at
                            // whichever is enabled first, and disabled matches stay assigned.
                            while (DateTime.Now - entryTime < TimeSpan.FromSeconds(3))
                            {
                                Thread.Sleep(500);

                                recodringButton = docElement.GetTreeWalkerFirstDescendant(10,
                                    el => string.Equals(el.Current.AutomationId, "recording-button", StringComparison.OrdinalIgnoreCase) ? el : null);

                                if (recodringButton != null)
                                {
                                    if (recodringButton.Current.IsEnabled) break;
                                }

                                recordingMenuButton = docElement.GetTreeWalkerFirstDescendant(10,
                                    el => string.Equals(el.Current.AutomationId, "RecordingMenuControl-id", StringComparison.OrdinalIgnoreCase) ? el : null);

                                if (recordingMenuButton != null)
                                {
                                    if (recordingMenuButton.Current.IsEnabled) break;
                                }
                            }

                            // Shared press step: it invokes the recording button, runs onComplete,
                            // then for up to 5 seconds invokes the last button of an ARIA
                            // "dialog". If the press fails, the more button is invoked again. It
                            // reuses the outer entryTime.
                            Action recordButtonPressed = () =>
                            {
                                if (recodringButton?.DoDefaultAction() == true)
                                {
                                    Logger.Debug("Recording button pressed: " + recodringButton.Current.Name);
                                    onComplete?.Invoke();

                                    entryTime = DateTime.Now;
                                    while (DateTime.Now - entryTime < TimeSpan.FromSeconds(5))
                                    {
                                        Thread.Sleep(500);

                                        var dialog = docElement.FindAllDescendants(null, null, ControlType.Custom, null).Where(c => c.Current.AriaRole == "dialog")?.FirstOrDefault();
                                        if (dialog?.FindAllDescendants(null, null, ControlType.Button, null)?.LastOrDefault()?.Invoke() == true) break;
                                    }
                                    return;
                                }

                                Logger.Debug("Recording button not found");
                                moreButton?.Invoke();
                            };

                            // A recording button, even a disabled one, takes precedence over the
                            // menu control.
                            if (recodringButton != null)
                            {
                                recordButtonPressed();
                            }
                            else if (recordingMenuButton?.DoDefaultAction() == true)
                            {
                                Logger.Debug("Recording menu button pressed: " + recordingMenuButton.Current.Name);

                                // After the menu control opens, waits up to 3 more seconds for an
                                // enabled recording button, then runs the shared press step either
                                // way.
                                entryTime = DateTime.Now;
                                while (DateTime.Now - entryTime < TimeSpan.FromSeconds(3))
                                {
                                    Thread.Sleep(500);

                                    recodringButton = docElement.GetTreeWalkerFirstDescendant(10,
                                        el => string.Equals(el.Current.AutomationId, "recording-button", StringComparison.OrdinalIgnoreCase) ? el : null);

                                    if (recodringButton != null)
                                    {
                                        if (recodringButton.Current.IsEnabled) break;
                                    }
                                }

                                recordButtonPressed();
                            }
                            else
                            {
                                Logger.Debug("Record menu button not pressed");
                                moreButton?.Invoke();
                            }
                        }
                        else
                        {
                            Logger.Debug("More button not found");
                        }

                        procMon.Cancel();
                        return;
                    }
                });
            }
        }

        private void PressDesktopShareButton(bool activate, Action onComplete)
        {
            using (var procMon = new ProcessMonitorWrapperEx("teams"))
            {
                // The first non-PiP meeting window is focused and sent Ctrl+Shift+E, and the
                // enumeration is then cancelled whatever the outcome.
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (windowElement != null)
                    {
                        var docElement = GetDesktopDocumentElement(windowElement, hWnd);
                        if (docElement != null && docElement.TryGetValue().Contains("multi-window")
                            && !IsPipWindow(windowElement))
                        {
                            Logger.Debug("Found window: " + windowElement.Current.Name);

                            if (Interop.IsIconic(hWnd))
                            {
                                Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
                            }

                            Interop.SetForegroundWindow(hWnd);

                            KeySimulatorService.Default.Focus(hWnd)
                                .Ctrl().Shift().KeyPress(Interop.VirtualKeys.VK_E);

                            Logger.Debug("Sent Ctrl+Shift+E");

                            // The workaround applies when any Secondary screen is defined. After a
                            // start, it waits up to 5 seconds for a PiP window, shows the meeting
                            // window without activating it and moves it back to the conference
                            // screen. After a stop, it maximizes the window.
                            bool workaround = _screenDefinitions.Any(sd => sd.ScreenType == ScreenDefinitionType.Secondary);
                            if (activate)
                            {
                                if (PressDesktopShareButtonSelection(docElement, hWnd))
                                {
                                    onComplete?.Invoke();
                                    if (workaround)
                                    {
                                        var entryTime = DateTime.Now;
                                        while (DateTime.Now - entryTime < TimeSpan.FromSeconds(5))
                                        {
                                            Thread.Sleep(500);
                                            if (HasDesktopPipWindow()) break;
                                        }

                                        // Show main window without activating it when workaround is used 
                                        Interop.ShowWindow(hWnd, ShowWindowCommands.ShowNoActivate);

                                        // Teams uses previous window position, so move this window again
                                        MoveToConferenceScreen(windowElement, hWnd);
                                    }
                                }
                            }
                            else if (workaround)
                            {
                                Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
                            }

                            procMon.Cancel();
                        }
                    }
                });
            }
        }

        private bool PressDesktopShareButtonSelection(AutomationElement docElement, IntPtr hWnd)
        {
            // Five tries, one second apart: --retry runs the loop with 4, 3, 2, 1 and 0. It
            // returns true on the first successful invoke and false after the fifth failure.
            var retry = 5;
            bool checked_ = false;
            while (--retry >= 0)
            {
                Thread.Sleep(1000);

                Logger.Debug($"Try press share button {retry}");

                var root = docElement.FindFirstDescendant(null, null, ControlType.List, null);

                AutomationElement item = null;
                if (root != null)
                {
                    Logger.Debug("List name: " + root.Current.Name);
                    // Takes the first MenuItem child of the first List; when there is none, it
                    // takes the first Button child.
                    item = root.FindAllChildren(null, null, ControlType.MenuItem, null).FirstOrDefault();
                    if (item == null)
                    {
                        item = root.FindAllChildren(null, null, ControlType.Button, null).FirstOrDefault();
                    }
                }

                if (item != null)
                {
                    Logger.Debug("List item name: " + item.Current.Name);

                    // The nearest checkbox is turned on only for the first item found, not on
                    // later tries.
                    if (!checked_)
                    {
                        checked_ = true;

                        // Toggle on the nearest checkbox
                        var walker = TreeWalker.ControlViewWalker;
                        var checker = (AutomationElement)null;
                        var start = item;
                        // Each step moves to the parent and checks its direct children. The walk
                        // stops at the first checkbox, or when the parent is null above the root.
                        do
                        {
                            start = walker.GetParent(start);
                            checker = start?.FindFirstChildren(null, null, ControlType.CheckBox, null);
                        }
                        while (checker == null && start != null);
                    
                        if(checker != null)
                        {
                            checker.ToggleOn();
                        }
                    }

                    Thread.Sleep(100);
                    if (item.Invoke())
                    {
                        Logger.Debug("Invoke success");
                        return true;
                    }
                    else
                    {
                        Logger.Debug("Invoke fail");
                    }
                }
            }

            return false;
        }

        public void CloseDesktopWindows()
        {
            using (var procMon = new ProcessMonitorWrapperEx("teams", false))
            {
                // Every enumerated window gets the close message, with no check of its content;
                // PostMessage queues it without waiting for the window.
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    Logger.Debug("TeamsAutomation.CloseDesktopWindows: " + windowElement.Current.Name);
                    Interop.PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                });
            }
        }

        private bool HasDesktopPipWindow()
        {
            bool found = false;
            using (var procMon = new ProcessMonitorWrapperEx("teams"))
            {
                // True as soon as any desktop window passes IsPipWindow; the enumeration is then
                // cancelled.
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (IsPipWindow(windowElement))
                    {
                        found = true;
                        procMon.Cancel();
                    }
                });
            }

            return found;
        }
        #endregion
        #endregion
    }
}
