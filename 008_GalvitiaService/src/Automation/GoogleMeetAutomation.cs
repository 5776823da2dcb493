/*
 * Drives Google Meet sessions running in a browser by finding its windows through UI Automation
 * and acting on them with window calls and simulated keys. The window actions each enumerate
 * visible windows of the browser process through ProcessMonitorWrapperEx. Most of them pick a
 * window via GetDocumentElement, which skips picture-in-picture and sharing windows and requires a
 * document whose value contains meet.google.com. AttachWindowsEvents stores screen definitions and
 * handlers and must run before HandleWindows and sharing, both of which read those screens. Screen
 * sharing runs as a small state machine in PressShareButtonInternal, carried across retries in a
 * ShareStatus value. A closed Meet window raises MeetingClosedEvent once per handle.
 */
using Google.Apis.Calendar.v3.Data;
using Galvitia.Core;
using Galvitia.Service.Data;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using UIAComWrapper;
using Application = System.Windows.Forms.Application;

namespace Galvitia.Service.Automation
{
    using Galvitia.Service.Helper;
    public class GoogleMeetAutomation : IConferenceAutomationService, IAutomationService
    {
        #region Instance

        private static GoogleMeetAutomation _instance;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static GoogleMeetAutomation Default => _instance ?? (_instance = new GoogleMeetAutomation());

        #endregion

        #region Events

        #region Event

        public event EventHandler<LaunchedMeetingData> MeetingLaunchedEvent;

        public event EventHandler MeetingClosedEvent;

        #endregion

        #endregion

        #region Automatize method

        /// <summary>
        /// Passed as the two organizer arguments of CreateGoogleMeetInstantMeeting; both stay empty
        /// strings until a caller assigns a new tuple.
        /// </summary>
        public Tuple<string, string> Organizer = new Tuple<string, string>("", "");

        public bool Handle(int retry = 10, bool handled = false)
        {
            // activateVideo and fullScreen keep their default false here.
            return HandleWindows(retry, handled);
        }

        public ConferenceSystemType GetType()
        {
            return ConferenceSystemType.GOOGLE_MEET;
        }

        public bool CanHandle(string path, string parameters)
        {
            // Either argument may carry the Meet address; lowercasing makes the test
            // case-insensitive.
            return path.ToLower().Contains("meet.google.com") || parameters.ToLower().Contains("meet.google.com");
        }

        /// <summary>
        /// Progress of one share request: Step 0 looks for the Meet window, Step 1 invokes the
        /// first button, Step 2 presses share. Being a struct, it is copied on each call, so
        /// PressShareButtonInternal passes its updated copy into the next retry.
        /// </summary>
        struct ShareStatus
        {
            public bool Activate { get; set; }
            public int Step { get; set; }
            public int Retry { get; set; }
            public IntPtr WindowHandle { get; set; }
            public AutomationElement Reference { get; set; }
            public Action OnComplete { get; set; }
        }

        /// <summary>
        /// Brings the first Meet window found into view: restored, moved to the screen for browser
        /// apps, maximized, optionally set to full screen, and watched for closing. When no window
        /// qualifies, it sleeps 3 seconds and calls itself with retry one lower, so retry 10 means
        /// up to 10 searches and 30 seconds of waiting before it returns false. Passing
        /// videoConferenceHandled as true skips the search and returns true.
        /// </summary>
        public bool HandleWindows(int retry = 10, bool videoConferenceHandled = false, bool activateVideo = false, bool fullScreen = false)
        {
            if (retry <= 0)
            {
                return false;
            }

            using (var procMon = new ProcessMonitorWrapperEx("chrome", true))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    // Set by an earlier window in this same enumeration, so the remaining windows
                    // are skipped.
                    if (videoConferenceHandled)
                    {
                        procMon.Cancel();
                        return;
                    }

                    var doc = GetDocumentElement(windowElement, hWnd);

                    if (doc != null)
                    {
                        videoConferenceHandled = true;

                        // Restoring before the move and maximizing after it leaves the window
                        // maximized on the target screen.
                        Interop.ShowWindow(hWnd, ShowWindowCommands.RESTORE);

                        WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.BROWSER);
                        Interop.ShowWindow(hWnd, ShowWindowCommands.SHOWMAXIMIZED);

                        if (fullScreen)
                        {
                            // Short pause after maximizing, before F11 goes to the focused window.
                            Thread.Sleep(300);
                            KeySimulatorService.Default.Focus(hWnd).KeyPress(Interop.VirtualKeys.F11);
                        }

                        // AttachCloseEvent ignores handles that are already registered, so
                        // repeated calls keep one close handler per window.
                        AttachCloseEvent(windowElement, hWnd);

                        procMon.Cancel();
                    }
                });
            }

            if (!videoConferenceHandled)
            {
                Thread.Sleep(3000);
                return HandleWindows(--retry, videoConferenceHandled, activateVideo, fullScreen);
            }

            if (videoConferenceHandled)
            {
                MonitoredProcessService.KeepAliveVideoConferenceMonitoring = false;
            }

            return videoConferenceHandled;
        }

        /// <summary>
        /// Only the first Meet window found is used. For a minimized window, the last button within
        /// 11 levels under its document whose name contains "CTRL + E" is invoked without showing
        /// the window. Otherwise, or if that invoke fails, the window is maximized if minimized,
        /// brought forward and sent Ctrl+E.
        /// </summary>
        public void PressCameraButton()
        {
            Logger.Debug("GoogleMeetAutomation.PressCameraButton");
            using (var procMon = new ProcessMonitorWrapperEx("chrome", true))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    var doc = GetDocumentElement(windowElement, hWnd);

                    if (doc != null)
                    {
                        Logger.Debug($"Found window \"{windowElement.Current.Name}\"");

                        if (Interop.IsIconic(hWnd))
                        {
                            // Depth 12 counts the document itself, so 11 levels below it are
                            // searched.
                            var btn = doc.GetTreeWalkerLastDescendant(12, el =>
                            {
                                if (el.Current.ControlType == ControlType.Button &&
                                    el.Current.Name.Contains("CTRL + E", StringComparison.OrdinalIgnoreCase))
                                {
                                    return el;
                                }

                                return null;
                            });

                            if (btn != null)
                            {
                                if (btn.Invoke())
                                {
                                    Logger.Debug($"Invoked button \"{btn.Current.Name}\"");
                                    procMon.Cancel();
                                    return;
                                }
                            }
                        }


                        if (Interop.IsIconic(hWnd))
                        {
                            Interop.ShowWindow(hWnd, ShowWindowCommands.SHOWMAXIMIZED);
                        }

                        Interop.SetForegroundWindow(hWnd);
                        Logger.Debug($"Send CTRL+E");
                        KeySimulatorService.Default.Focus(hWnd).Ctrl().KeyPress(Interop.VirtualKeys.E);
                        
                        procMon.Cancel();
                        return;
                    }
                });
            }
        }

        /// <summary>
        /// Time of the last accepted share request; MinValue lets the first request through.
        /// </summary>
        private DateTime _lastShare = DateTime.MinValue;

        public void PressShareButton(bool activate, int monitorIndex = 0, Action onComplete = null)
        {
            // Requests arriving less than 2 seconds after the last accepted one are dropped. The
            // time is stored before the state check, so even a request that ends up doing nothing
            // starts a new 2-second window.
            if (DateTime.Now.Subtract(_lastShare).TotalSeconds < 2)
            {
                return;
            }
            _lastShare = DateTime.Now;

            Logger.Debug($"GoogleMeetAutomation.PressShareButton({activate})");

            // Asking for the state already present does nothing, and onComplete is not called in
            // that case.
            var running = IsShareRunning();
            if (running == activate)
            {
                Logger.Debug($"Share already in the {running} state");
                return;
            }

            var status = new ShareStatus();
            status.Activate = activate;
            status.OnComplete = onComplete;

            PressShareButtonInternal(status);
        }

        public void CloseWindows()
        {
            using (var procMon = new ProcessMonitorWrapperEx("chrome", true))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    var doc = GetDocumentElement(windowElement, hWnd);

                    if (doc == null)
                    {
                        return;
                    }

                    Logger.Debug("GoogleMeetAutomation.CloseWindows \"" +windowElement.Current.Name+"\"");

                    // WM_CLOSE asks every matching Meet window to close.
                    Interop.SendMessageM(hWnd, (uint)WindowsMessageEnum.CLOSE, IntPtr.Zero, IntPtr.Zero);
                });
            }
        }

        /// <summary>
        /// Creates the calendar event through calendarService and handles its outcome in the
        /// callback. With a meeting, the end time comes from its time slot; otherwise it is now
        /// plus durationInMinutes, so 30 minutes requested at 10:00 ends at 10:30. Attendees become
        /// the participant e-mail list, which is null when there is no meeting.
        /// </summary>
        public void CreateInstantMeeting(string defaultPath, ISystemResourceService systemResourceService, ICalendarSharingService calendarService, MeetingState meeting, int durationInMinutes, bool passiveMonitor, int freeRoomDelay, Action<string, string> callbackUpdateMeeting = null)
        {
            var startDate = DateTime.Now;
            var endDate = meeting?.TimeSlot?.EndDate ?? DateTime.Now.AddMinutes(durationInMinutes);
            var subject = meeting?.Title ?? VersionPropertiesDefinition.Instance.InstantMeetingString;

            var participants = meeting?.Attendees?.Select(a => a.Email).ToList();

            // The meeting's own Id is passed only when it comes from the Google calendar provider;
            // any other provider passes an empty string.
            calendarService.CreateGoogleMeetInstantMeeting(
                subject,
                startDate,
                endDate,
                participants,
                meeting?.CalendarProviderType == CalendarProviderType.GOOGLE ? meeting.Id : string.Empty,
                Organizer.Item1,
                Organizer.Item2,
                (onlineMeetingUrl, eventId) =>
                {
                    // A non-blank URL replaces meeting with a new state that keeps the old Id,
                    // launches it in the browser, and reports the event id and URL. A blank URL
                    // falls back to opening defaultPath, when one is given, and reports two empty
                    // strings.
                    if (!string.IsNullOrWhiteSpace(onlineMeetingUrl))
                    {
                        meeting = new MeetingState(
                            meeting?.Id,
                            onlineMeetingUrl,
                            ConferenceSystemType.GOOGLE_MEET,
                            VersionPropertiesDefinition.Instance.ReservationInstantString,
                            VersionPropertiesDefinition.Instance.InstantMeetingString,
                            freeRoomDelay);

                        systemResourceService.LaunchOnlineMeeting(meeting, true, "chrome", false, passiveMonitor);

                        callbackUpdateMeeting?.Invoke(eventId, onlineMeetingUrl);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(defaultPath))
                        {
                            systemResourceService.LaunchSessionApplicationAsync(meeting?.Id, defaultPath, "", "", false, true, ApplicationType.BROWSER, false, true, passiveMonitor, false, 0);
                        }
                        callbackUpdateMeeting?.Invoke(string.Empty, string.Empty);
                    }
                });
        }

        #endregion

        #region Methods

        public void ResetStates()
        {

        }

        #endregion

        private IWhiteboardInteractionService _whiteboardInteractionService;
        private List<ScreenDefinition> _screenDefinitions;

        /// <summary>
        /// Must run before HandleWindows and PressShareButton, which read _screenDefinitions. Each
        /// call adds the handlers again, so calling it twice delivers each event twice.
        /// </summary>
        public void AttachWindowsEvents(List<ScreenDefinition> screenDefinitions, IWhiteboardInteractionService whiteboardInteractionService, EventHandler<LaunchedMeetingData> meetingLaunched, EventHandler meetingClosed, object configuration = null)
        {
            _screenDefinitions = screenDefinitions;
            _whiteboardInteractionService = whiteboardInteractionService;

            MeetingLaunchedEvent += meetingLaunched;
            MeetingClosedEvent += meetingClosed;
        }

        #region Private

        /// <summary>
        /// True when any visible browser window counts as a sharing window by IsSharingWindow's
        /// size rule; the first hit cancels the enumeration.
        /// </summary>
        public bool IsShareRunning()
        {
            bool found = false;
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
        /// One pass over the browser windows advances status by at most one step and then cancels.
        /// After the pass, the method calls itself with the updated status until it completes or
        /// runs out of retries. The lambda captures the status parameter, so changes made inside it
        /// survive into that next call. Deactivation ends at Step 0 after Ctrl+1 is sent;
        /// activation goes on through Steps 1 and 2.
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

                    // Once Step 0 has found a window, only that remembered handle is considered.
                    if (status.WindowHandle != IntPtr.Zero && hWnd != status.WindowHandle)
                    {
                        return;
                    }

                    //window must contain a document showing meet.google.com
                    if (status.Step == 0)
                    {
                        var doc = GetDocumentElement(windowElement, hWnd);

                        if (doc == null)
                        {
                            return;
                        }

                        Logger.Debug($"Found window \"{windowElement.Current.Name}\"");

                        // Remembered so that later passes and retries stay on this window.
                        status.WindowHandle = hWnd;

                        if (Interop.IsIconic(hWnd))
                        {
                            Interop.ShowWindow(hWnd, ShowWindowCommands.SHOWMAXIMIZED);
                        }

                        Interop.SetForegroundWindow(hWnd);

                        Logger.Debug($"Send Ctrl+1");
                        KeySimulatorService.Default.Focus(hWnd).Ctrl().KeyPress(Interop.VirtualKeys.VK_1);

                        status.Step = 1;
                        status.Retry = 0;
                        // When activating, waits before the next pass looks for buttons; when
                        // deactivating, the request ends here.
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

                    if (status.Reference == null)
                    {
                        // The last child of type Custom is cached in status, and later passes
                        // search its buttons without looking it up again.
                        status.Reference = windowElement.FindAllChildren(null, null, ControlType.Custom).LastOrDefault();
                    }

                    if (status.Reference != null)
                    {
                        var allButtons = status.Reference
                            .FindAllDescendants(null, null, ControlType.Button).
                            ToList();

                        if (status.Step == 1)
                        {
                            // Step 1 invokes the first button under the reference element and then
                            // moves to Step 2.
                            var findScreen = allButtons.FirstOrDefault();

                            if (findScreen != null)
                            {
                                if (findScreen.Invoke()) // select the first button
                                {
                                    Logger.Debug($"Select screen \"{findScreen.Current.Name}\"");
                                    status.Step = 2;
                                    status.Retry = 0;
                                    procMon.Cancel();
                                    return;
                                }
                            }
                        }
                        else
                        {
                            //select the second-to-last button
                            var lastButton = allButtons.Skip(allButtons.Count - 2).FirstOrDefault();

                            // Skip(Count - 2) keeps the last two buttons and FirstOrDefault takes
                            // the first of them: with 5 buttons, that is index 3. With one button,
                            // Skip(-1) skips nothing and that button is used; with none, the
                            // result is null.
                            if (lastButton != null)
                            {
                                // A disabled button leaves the step unfinished, so the retry path
                                // tries again.
                                if (lastButton.Current.IsEnabled && lastButton.Invoke())
                                {
                                    Logger.Debug($"Invoked share \"{lastButton.Current.Name}\"");
                                    completed = true;
                                    status.OnComplete?.Invoke();

                                    // With no Presentation screen configured, the Meet window is
                                    // minimized once sharing has been invoked.
                                    if (!_screenDefinitions.Any(sd => sd.ScreenType == ScreenDefinitionType.Presentation))
                                    {
                                        Interop.ShowWindow(hWnd, ShowWindowCommands.MINIMIZED);
                                    }

                                    procMon.Cancel();
                                    return;
                                }
                            }
                        }
                    }
                });
            }

            //If began but not finished, retry
            if (!completed && status.Retry <= 8)
            {
                // Retry resets to 0 whenever a step advances, and the step change itself passes
                // through here because completed is still false. Step 0 therefore gets passes with
                // Retry 0 to 9, and each later step gets passes with Retry 1 to 9, 500 ms apart. A
                // failed pass at Retry 9 ends the request without calling OnComplete.
                Thread.Sleep(status.Activate ? 500 : 500);
                status.Retry += 1;

                Logger.Debug($"Retry {status.Retry}");

                PressShareButtonInternal(status);
            }
        }

        /// <summary>
        /// Returns the Meet document of a window, or null. When no Document element is found, the
        /// window is restored, maximized again if it was maximized or minimized, and searched once
        /// more. This means a minimized window is maximized by the check even when it turns out not
        /// to be a Meet window.
        /// </summary>
        private AutomationElement GetDocumentElement(AutomationElement windowElement, IntPtr hWnd)
        {
            if (windowElement == null)
            {
                return null;
            }

            if (IsPictureInPictureWindow(windowElement))
            {
                return null;
            }

            if (IsSharingWindow(windowElement, hWnd))
            {
                return null;
            }

            var doc = windowElement.FindFirstDescendant(null, null, ControlType.Document);

            if (doc == null)
            {
                var isMax = Interop.IsZoomed(hWnd) || Interop.IsIconic(hWnd);

                Interop.ShowWindow(hWnd, ShowWindowCommands.RESTORE);
                if (isMax)
                {
                    Interop.ShowWindow(hWnd, ShowWindowCommands.SHOWMAXIMIZED);
                }

                doc = windowElement.FindFirstDescendant(null, null, ControlType.Document);
            }

            if (doc != null)
            {
                // For a document with this name, GetAccessibility runs on the window before its
                // value is read.
                if (doc.HasName("Chrome Legacy Window"))
                {
                    doc.GetAccessibility(hWnd);
                }

                // TryGetValue gives an empty string when the document has no ValuePattern, so such
                // documents are rejected here.
                if (doc.TryGetValue().Contains("meet.google.com", StringComparison.OrdinalIgnoreCase))
                {
                    return doc;
                }
            }

            return null;
        }

        private bool IsPictureInPictureWindow(AutomationElement windowElement)
        {
            // Exact title match ignoring case; a null element or null name gives false.
            if (string.Equals(windowElement?.Current.Name, "Picture in picture", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A window whose name contains the Meet address counts as sharing when it is a wide strip,
        /// more than six times as wide as tall. For example, 1200 x 150 gives 200 &gt; 150 and
        /// counts, while 1200 x 250 does not. A zero-sized window with exactly one button is shown
        /// without activation and measured again; if it stays 0 x 0, then 0 &gt; 0 is false.
        /// </summary>
        private bool IsSharingWindow(AutomationElement windowElement, IntPtr hWnd)
        {
            if (windowElement != null)
            {
                if (windowElement.Current.Name?.Contains("meet.google.com", StringComparison.OrdinalIgnoreCase) == true)
                {
                    var size = windowElement.Current.BoundingRectangle.Size;

                    if (size.Width == 0 &&
                        size.Height == 0 &&
                        windowElement.FindAllDescendants(null, null, ControlType.Button).ToList().Count == 1)
                    {
                        Interop.ShowWindow(hWnd, ShowWindowCommands.SHOWNOACTIVATE);
                        size = windowElement.Current.BoundingRectangle.Size;
                    }

                    if (size.Width / 6 > size.Height)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Handles that already have a close handler registered; keeps a second handler from being
        /// added for the same window.
        /// </summary>
        private HashSet<IntPtr> attachedClosedWindows = new HashSet<IntPtr>();

        private void AttachCloseEvent(AutomationElement element, IntPtr hWnd)
        {
            if (!attachedClosedWindows.Contains(hWnd))
            {
                attachedClosedWindows.Add(hWnd);
                UIAComWrapper.Automation.AddAutomationEventHandler(
                    WindowPattern.WindowClosedEvent,
                    element,
                    global::Interop.UIAutomationClient.TreeScope.TreeScope_Element,
                    (sx, ex) =>
                    {
                        try
                        {
                            // The closed event is acted on only once the handle no longer names a
                            // window.
                            if (!Interop.IsWindow(hWnd))
                            {
                                // Remove succeeds only for the first such event on a handle, so
                                // MeetingClosedEvent fires once per window, and that handle may
                                // later be attached again.
                                if (attachedClosedWindows.Remove(hWnd))
                                {
                                    MeetingClosedEvent?.Invoke(this, EventArgs.Empty);
                                }
                            }
                        }
                        catch (Exception ex3)
                        {
                            Logger.Error(ex3, nameof(GoogleMeetAutomation) + ".WindowClose");
                        }
                    });
            }
        }

        #endregion
    }
}
