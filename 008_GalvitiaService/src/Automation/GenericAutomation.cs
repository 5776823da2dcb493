/*
 * Drives a browser-based conference meeting through UI Automation. Each operation walks the
 * visible windows of the "chrome" processes with ProcessMonitorWrapperEx, and GetDocumentElement
 * accepts a window as the meeting only when its Document element's value contains one of the
 * subclass's MeetingHostUrls. HandleWindows moves the accepted window to the conference screen,
 * maximizes it and hooks a close handler that raises MeetingClosedEvent. PressShareButton and
 * PressCameraButton send keyboard shortcuts and invoke buttons in that window. AttachWindowsEvents
 * must run first, because it supplies the screen definitions that HandleWindows and
 * PressShareButtonInternal read. HandleWindows and PressShareButtonInternal retry by sleeping and
 * calling themselves again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Galvitia.Service.Data;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using UIAComWrapper;
using Logger = Galvitia.Core.Logger;
using Timer = System.Threading.Timer;

namespace Galvitia.Service.Automation
{
    using Galvitia.Service.Helper;
    /// <summary>
    /// Subclasses supply only MeetingName and MeetingHostUrls, and every window match, move and
    /// share step here is keyed on those two values.
    /// </summary>
    public abstract class GenericAutomation : IConferenceAutomationService, IAutomationService
    {
        /// <summary>
        /// Time of the last call that got past the PressShareButton throttle. It starts at
        /// MinValue, so the first call is never throttled.
        /// </summary>
        private DateTime _lastShare = DateTime.MinValue;
        /// <summary>
        /// Set by AttachWindowsEvents and null before it. It is read when the window is moved and
        /// after sharing, to decide whether to minimize.
        /// </summary>
        private List<ScreenDefinition> _screenDefinitions;
        private IWhiteboardInteractionService _whiteboardInteractionService;

        /// <summary>
        ///     Monitor created closed windows
        /// </summary>
        private HashSet<IntPtr> attachedClosedWindows = new HashSet<IntPtr>();

        /// <summary>
        /// Used as the log prefix. An empty name makes GetType report None, and any other value
        /// reports Google.
        /// </summary>
        public abstract string MeetingName { get; }

        /// <summary>
        /// These are substrings matched case-insensitively against the document value and the
        /// window title. CanHandle lowercases only the path and parameters, so an entry with
        /// uppercase letters never matches there.
        /// </summary>
        public abstract string[] MeetingHostUrls { get; }

        /// <summary>
        ///     MeetingLaunched event
        /// </summary>
        public event EventHandler<LaunchedMeetingData> MeetingLaunchedEvent;

        /// <summary>
        ///     MeetingClosed event
        /// </summary>
        public event EventHandler MeetingClosedEvent;

        /// <summary>
        ///     Attach display application windows events
        /// </summary>
        public void AttachWindowsEvents(List<ScreenDefinition> screenDefinitions,
            IWhiteboardInteractionService whiteboardInteractionService,
            EventHandler<LaunchedMeetingData> meetingLaunched, EventHandler meetingClosed, dynamic configuration = null)
        {
            // Event subscriptions add up: calling this twice adds each handler twice, so each
            // event then fires that handler twice.
            _screenDefinitions = screenDefinitions;
            _whiteboardInteractionService = whiteboardInteractionService;
            MeetingLaunchedEvent += meetingLaunched;
            MeetingClosedEvent += meetingClosed;
        }

        /// <summary>
        ///     Can Handle
        /// </summary>
        public bool CanHandle(string path, string parameters)
        {
            // Returns true on the first entry found in the lowercased path or parameters. For
            // example, the entry "host" matches the parameters "--app=HOST/x".
            if (MeetingHostUrls != null && MeetingHostUrls.Length > 0)
            {
                foreach (var url in MeetingHostUrls)
                {
                    if (path.ToLower().Contains(url) || parameters.ToLower().Contains(url))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void CloseWindows()
        {
            // Sends WM_CLOSE to every visible chrome window showing the meeting. Cancel is never
            // called, so all matching windows are closed, not just the first.
            using (var procMon = new ProcessMonitorWrapperEx("chrome", true))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    var documentElement = GetDocumentElement(windowElement, hWnd);
                    if (documentElement == null)
                    {
                        return;
                    }

                    Logger.Debug(MeetingName + ".CloseWindows \"" + windowElement.Current.Name + "\"");
                    // WM_CLOSE
                    Interop.SendMessageM(hWnd, (uint)WindowsMessageEnum.CLOSE, IntPtr.Zero, IntPtr.Zero);
                });
            }
        }

        /// <summary>
        /// Delegates to HandleWindows with activateVideo and fullScreen left false.
        /// </summary>
        public bool Handle(int retry = 10, bool handled = false)
        {
            return HandleWindows(retry, handled);
        }

        /// <summary>
        ///     Move the conference window to its screen
        /// </summary>
        public bool HandleWindows(int retry = 10, bool videoConferenceHandled = false, bool activateVideo = false, bool fullScreen = false)
        {
            // This is the end of the recursion. Each failed pass lowers retry by one, so the
            // default of 10 allows up to 10 passes about 3 seconds apart before returning false.
            if (retry <= 0)
            {
                return false;
            }

            using (var procMon = new ProcessMonitorWrapperEx("chrome", true))
            {
                procMon.EnumVisibleWindows(
                    (windowElement, hWnd) =>
                    {
                        // Once a window has been handled, the remaining windows are skipped. A
                        // caller that passes true skips the scan entirely.
                        if (videoConferenceHandled)
                        {
                            procMon.Cancel();
                            return;
                        }

                        var documentElement = GetDocumentElement(windowElement, hWnd);
                        if (documentElement != null)
                        {
                            videoConferenceHandled = true;
                            // The window is restored before it is moved, and then maximized on the
                            // conference screen.
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                            WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Conference);

                            Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
                            if (fullScreen)
                            {
                                // The window pauses briefly after the maximize, then receives F11
                                // for full screen.
                                Thread.Sleep(300);
                                KeySimulatorService.Default.Focus(hWnd).KeyPress(Interop.VirtualKeys.F11);
                            }

                            // Hooks the close event so MeetingClosedEvent fires when this window
                            // goes away.
                            AttachCloseEvent(windowElement, hWnd);
                            procMon.Cancel();
                        }
                    });
            }

            // No meeting window was found yet, so this waits 3 seconds and tries again with one
            // fewer retry.
            if (!videoConferenceHandled)
            {
                Thread.Sleep(3000);
                return HandleWindows(retry = retry - 1, videoConferenceHandled, activateVideo, fullScreen);
            }

            if (videoConferenceHandled)
            {
                // A meeting window was found, so the keep-alive flag on MonitoredProcessService is
                // cleared.
                MonitoredProcessService.KeepAliveVideoConferenceMonitoring = false;
            }

            return videoConferenceHandled;
        }

        /// <summary>
        ///     Is a share running?
        /// </summary>
        public bool IsShareRunning()
        {
            // Scans all visible chrome windows and stops at the first one that IsSharingWindow
            // accepts.
            var found = false;
            using (var procMon = new ProcessMonitorWrapperEx("chrome", true))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (found)
                    {
                        procMon.Cancel();
                        return;
                    }

                    if (IsSharingWindow(windowElement, hWnd))
                    {
                        found = true;
                        procMon.Cancel();
                    }
                });
            }

            return found;
        }

        /// <summary>
        /// Is the current window sharing?
        /// </summary>
        private bool IsSharingWindow(AutomationElement windowElement, IntPtr hWnd)
        {
            if (windowElement != null)
            {
                if (MeetingHostUrls != null && MeetingHostUrls.Length > 0)
                {
                    foreach (var url in MeetingHostUrls)
                    {
                        if (windowElement.Current.Name?.Contains(url, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            var size = windowElement.Current.BoundingRectangle.Size;
                            // A zero-size window with exactly one button is shown without
                            // activation, and its bounds are read again before the ratio test.
                            if (size.Width == 0 && size.Height == 0 &&
                                windowElement.FindAllDescendants(null, null, ControlType.Button, null).ToList()
                                    .Count == 1)
                            {
                                Interop.ShowWindow(hWnd, ShowWindowCommands.ShowNoActivate);
                                size = windowElement.Current.BoundingRectangle.Size;
                            }

                            // The sharing bar is recognised by shape: the width divided by 6 must
                            // exceed the height. For example, 600x80 qualifies (100 > 80), but
                            // 600x120 does not (100 < 120).
                            if (size.Width / 6 > size.Height)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public void PressCameraButton()
        {
            Logger.Debug(MeetingName + ".PressCameraButton");
            using (var procMon = new ProcessMonitorWrapperEx("chrome", true))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    var documentElement = GetDocumentElement(windowElement, hWnd);
                    if (documentElement != null && windowElement != null)
                    {
                        Logger.Debug("Found window \"" + windowElement.Current.Name + "\"");
                        // In a minimized meeting window, GetTreeWalkerLastDescendant with 12 looks
                        // for a button whose name contains "CTRL + E". The method stops if
                        // invoking that button succeeds; otherwise it falls through to the
                        // keystroke path.
                        if (Interop.IsIconic(hWnd))
                        {
                            var cameraButton = documentElement.GetTreeWalkerLastDescendant(
                                12, el =>
                                {
                                    if (el.Current.ControlType != ControlType.Button ||
                                        !el.Current.Name.Contains("CTRL + E", StringComparison.OrdinalIgnoreCase))
                                    {
                                        return null;
                                    }

                                    return el;
                                });
                            if (cameraButton != null)
                            {
                                if (cameraButton.Invoke())
                                {
                                    Logger.Debug("Invoked button \"" + cameraButton.Current.Name + "\"");
                                    procMon.Cancel();
                                    return;
                                }
                            }
                        }

                        // On the keystroke path a minimized window is maximized first, then
                        // brought to the foreground and given Ctrl+E. This path handles only the
                        // first matching window.
                        if (Interop.IsIconic(hWnd))
                        {
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
                        }

                        Interop.SetForegroundWindow(hWnd);
                        Logger.Debug("Send CTRL+E");
                        KeySimulatorService.Default.Focus(hWnd).Ctrl().KeyPress(Interop.VirtualKeys.KEY_E);
                        procMon.Cancel();
                    }
                });
            }
        }

        public void PressShareButton(bool activate, int monitorIndex = 0, Action onComplete = null)
        {
            // Calls less than 2 seconds after the last accepted one are ignored. For example, a
            // call 1.5 s later returns at once and leaves _lastShare unchanged.
            if (DateTime.Now.Subtract(_lastShare).TotalSeconds < 2)
            {
                return;
            }

            _lastShare = DateTime.Now;
            Logger.Debug($"{MeetingName}.PressShareButton({activate})");
            // Skips the call when the sharing bar state already matches the request. For example,
            // activate=false with no sharing bar returns here.
            var isRunning = IsShareRunning();
            if (isRunning == activate)
            {
                Logger.Debug($"Share already in the {isRunning} state");
                return;
            }

            // onComplete runs only when the share button is invoked, which happens only on the
            // activate path.
            PressShareButtonInternal(new ShareStatus {Activate = activate, OnComplete = onComplete});
        }

        /// <summary>
        /// A step machine carried in ShareStatus across recursive calls. Step 0 finds the meeting
        /// window and sends Ctrl+3, step 1 invokes the first button under the cached Custom
        /// element, and step 2 invokes the second-to-last button. Each pass enumerates the windows
        /// again, and a step that succeeds cancels the pass.
        /// </summary>
        private void PressShareButtonInternal(ShareStatus status)
        {
            var completed = false;
            using (var procMon = new ProcessMonitorWrapperEx("chrome", true))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (completed)
                    {
                        procMon.Cancel();
                        return;
                    }

                    // After step 0, only the handle chosen there is considered, and all other
                    // windows are ignored.
                    if (status.WindowHandle != IntPtr.Zero && hWnd != status.WindowHandle)
                    {
                        return;
                    }

                    if (status.Step == 0)
                    {
                        var documentElement = GetDocumentElement(windowElement, hWnd);
                        if (documentElement == null)
                        {
                            return;
                        }

                        Logger.Debug("Found window \"" + windowElement.Current.Name + "\"");
                        status.WindowHandle = hWnd;
                        if (Interop.IsIconic(hWnd))
                        {
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
                        }

                        Interop.SetForegroundWindow(hWnd);
                        Logger.Debug("Send Ctrl+3");
                        KeySimulatorService.Default.Focus(hWnd).Ctrl().KeyPress(Interop.VirtualKeys.KEY_3);
                        status.Step = 1;
                        status.Retry = 0;
                        // Deactivating needs only the shortcut, so it finishes here. Activating
                        // waits 2 seconds and lets the next pass continue at step 1.
                        if (status.Activate)
                        {
                            Thread.Sleep(2000);
                        }
                        else
                        {
                            completed = true;
                        }

                        procMon.Cancel();
                        return;
                    }

                    // Caches the last Custom child of the window on the first pass after step 0,
                    // and keeps it for later passes.
                    if (status.Reference == null)
                    {
                        status.Reference = windowElement.FindAllChildren(null, null, ControlType.Custom, null).LastOrDefault();
                    }

                    if (status.Reference != null)
                    {
                        var descendants = status.Reference.FindAllDescendants(null, null, ControlType.Button, null).ToList();
                        if (status.Step == 1)
                        {
                            var selScreen = descendants.FirstOrDefault();
                            if (selScreen != null)
                            {
                                if (selScreen.Invoke())
                                {
                                    Logger.Debug("Select screen \"" + selScreen.Current.Name + "\"");
                                    status.Step = 2;
                                    status.Retry = 0;
                                    procMon.Cancel();
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Skip(Count - 2) picks the second-to-last button. With one button,
                            // Skip(-1) yields that button, and with no buttons the result is null.
                            var shareBtn = descendants.Skip(descendants.Count - 2).FirstOrDefault();
                            if (shareBtn != null)
                            {
                                // A disabled or failed button leaves Step unchanged, so the retry
                                // loop tries again on the next pass.
                                if (shareBtn.Current.IsEnabled && shareBtn.Invoke())
                                {
                                    Logger.Debug("Invoked share \"" + shareBtn.Current.Name + "\"");
                                    completed = true;
                                    status.OnComplete?.Invoke();
                                    // When no screen is a whiteboard, the meeting window is
                                    // minimized after sharing starts.
                                    if (!_screenDefinitions.Any(sd => sd.ScreenType == ScreenDefinitionType.Whiteboard)
                                    )
                                    {
                                        Interop.ShowWindow(hWnd, ShowWindowCommands.Minimize);
                                    }

                                    procMon.Cancel();
                                    return;
                                }
                            }
                        }
                    }
                });
            }

            // Retries up to 9 times, 500 ms apart, while Retry is 0 through 8. Retry resets to 0
            // whenever a step advances, so each step gets its own budget.
            if (!completed && status.Retry <= 8)
            {
                Thread.Sleep(500);
                status.Retry++;
                Logger.Debug($"Retry {status.Retry}");
                PressShareButtonInternal(status);
            }
        }

        /// <summary>
        /// Returns the window's Document element only when its value contains a host URL, and null
        /// for any other window.
        /// </summary>
        private AutomationElement GetDocumentElement(AutomationElement windowElement, IntPtr hWnd)
        {
            if (windowElement == null)
            {
                return null;
            }

            var documentElement = windowElement.FindFirstDescendant(null, null, ControlType.Document, null);
            if (documentElement == null)
            {
                // When no document is found, the window is restored and the search runs once more.
                // A window that was maximized or minimized ends up maximized.
                var wasMaximized = Interop.IsZoomed(hWnd) || Interop.IsIconic(hWnd);
                Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                if (wasMaximized)
                {
                    Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);
                }

                documentElement = windowElement.FindFirstDescendant(null, null, ControlType.Document, null);
            }

            if (documentElement != null)
            {
                // A document named "Chrome Legacy Window" gets GetAccessibility called with the
                // window handle before its value is read.
                if (documentElement.HasName("Chrome Legacy Window"))
                {
                    documentElement.GetAccessibility(hWnd);
                }

                var url = documentElement.TryGetValue();
                if (MeetingHostUrls != null && MeetingHostUrls.Length > 0)
                {
                    foreach (var meetingUrl in MeetingHostUrls)
                    {
                        if (url.Contains(meetingUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            return documentElement;
                        }
                    }
                }
            }

            return null;
        }

        public void ResetStates()
        {
            // do nothing
        }

        /// <summary>
        /// This is an explicit interface implementation, so calls through the class itself still
        /// reach object.GetType.
        /// </summary>
        ConferenceSystemType IConferenceAutomationService.GetType()
        {
            if (MeetingName == "")
            {
                return ConferenceSystemType.None;
            }

            return ConferenceSystemType.Google;
        }

        /// <summary>
        ///     Create an instant meeting
        /// </summary>
        public void CreateInstantMeeting(string defaultPath, ISystemResourceService systemResourceService, ICalendarSharingService calendarService,
            MeetingState meeting, int durationInMinutes, bool passiveMonitor, int freeRoomDelay,
            Action<string, string> callbackUpdateMeeting = null)
        {
            // Instant meetings are not offered by this automation, and callers always get
            // NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        ///     Emit close event when window is closed
        /// </summary>
        private void AttachCloseEvent(AutomationElement element, IntPtr hWnd)
        {
            if (!attachedClosedWindows.Contains(hWnd))
            {
                // attach only once to same window
                attachedClosedWindows.Add(hWnd);
                // The handler raises MeetingClosedEvent only when the handle is no longer a window
                // and is still in the set. The event therefore fires at most once per attachment,
                // and a removed handle can be attached again later.
                UIAComWrapper.Automation.AddAutomationEventHandler(
                    WindowPattern.WindowClosedEvent,
                    element,
                    global::Interop.UIAutomationClient.TreeScope.TreeScope_Element,
                    (sx, ex) =>
                    {
                        try
                        {
                            if (!Interop.IsWindow(hWnd))
                            {
                                if (attachedClosedWindows.Remove(hWnd))
                                {
                                    MeetingClosedEvent?.Invoke(this, EventArgs.Empty);
                                }
                            }
                        }
                        catch (Exception ex2)
                        {
                            // Exceptions are logged instead of being thrown out of the UI
                            // Automation callback.
                            Logger.Error(ex2, "GenericAutomation.WindowClose");
                        }
                    });
            }
        }

        /// <summary>
        ///     Share Status Helper Class
        /// </summary>
        private struct ShareStatus
        {
            public bool Activate { get; set; }
            /// <summary>
            /// 0 finds the window and sends Ctrl+3, 1 selects the screen, and 2 invokes share.
            /// </summary>
            public int Step { get; set; }
            /// <summary>
            /// Counts passes since the last step change; PressShareButtonInternal stops retrying
            /// once it exceeds 8.
            /// </summary>
            public int Retry { get; set; }
            /// <summary>
            /// Stays zero until step 0 picks a window, and then limits every later pass to that
            /// handle.
            /// </summary>
            public IntPtr WindowHandle { get; set; }
            public AutomationElement Reference { get; set; }
            public Action OnComplete { get; set; }
        }
    }
}
