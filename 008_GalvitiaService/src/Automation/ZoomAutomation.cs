/*
 * Automates a conference client through a separate helper process and UI Automation. It starts the
 * helper executable, sends it named-pipe requests keyed by strings such as Initialize,
 * ToggleCamera, ToggleMonitorShare, AdmitAll and StopMeeting, and reacts to events the helper
 * pushes back. AttachWindowsEvents has to run first: it stores the screen layout, derives the
 * console and extended flags, and starts the pipe client that the pipe requests use. HandleWindows
 * scans the helper's visible windows by class name and places them on screens, then subscribes
 * window-opened and focus handlers so later windows get similar handling. Recording-consent and
 * waiting-room events are mirrored into WPF windows on the console screen, with work marshalled
 * onto the application dispatcher.
 */
namespace Galvitia.Service.Automation
{
    using CoreLibraries.Extensions;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NamedPipeWrapper;
    using Galvitia.Core;
    using Galvitia.Service;
    using Galvitia.Service.Automation.Controls;
    using Galvitia.Service.Data;
    using Galvitia.Service.Helper;
    using Galvitia.Service.Interface;
    using Galvitia.State;
    using Galvitia.State.Data;
    using Galvitia.State.Enum;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using UIAComWrapper;

    /// <summary>
    /// Used through the Default singleton, which holds the pipe client, screen layout, mirrored
    /// windows and waiting-room list across calls.
    /// </summary>
    public class ZoomAutomation : IConferenceAutomationService, IAutomationService
    {
        /// <summary>
        /// Set in TryInitializePipeClient and set back to null when the helper process exits.
        /// Requests sent while it is null fail with an exception, which each sender catches and
        /// logs.
        /// </summary>
        private NamedPipeClient<string> pipeClient;

        /// <summary>
        /// Used as the process whose windows are enumerated, the executable name matched in
        /// CanHandle, the process name checked in window events, and the pipe name.
        /// </summary>
        private const string ProcessName = "ZoomAutomationService";

        /// <summary>
        /// Backing field for Default, created lazily on first access.
        /// </summary>
        private static ZoomAutomation _instance;

        /// <summary>
        /// Screen layout from AttachWindowsEvents; every window move and the console monitor lookup
        /// read it.
        /// </summary>
        private List<ScreenDefinition> _screenDefinitions;

        private IWhiteboardInteractionService _whiteboardInteractionService;

        /// <summary>
        /// At most one recording-consent mirror exists at a time; its Unloaded handler resets this
        /// to null so the next consent dialog can open a new one.
        /// </summary>
        private RecConfirmationZoomWindow recConfirmationZoomWindow;

        /// <summary>
        /// Same single-instance rule as the consent mirror, also reset to null on Unloaded.
        /// </summary>
        private WaitingAttendeesZoomWindow waitingAttendeesZoomWindow;

        /// <summary>
        /// Users waiting to be admitted. Added on WatingRoomUserJoin and removed on
        /// WatingRoomUserLeft; cleared when the meeting ends or CloseWindows succeeds.
        /// </summary>
        private List<ZoomMeetingUser> attendeeUsers = new List<ZoomMeetingUser>();

        /// <summary>
        /// True when any screen is a console screen. Gates consent mirroring, wait-host handling,
        /// the focus handler and the waiting-room window.
        /// </summary>
        private bool _hasConsole;

        /// <summary>
        /// True when an extended screen exists. In that layout the meeting view named "Zoom" is
        /// minimized after placement unless it contains a waiting room.
        /// </summary>
        private bool _hasExtend;

        /// <summary>
        /// Last fullScreen value passed to HandleWindows, read later by AutomationWindowOpenEvent
        /// to decide on the Alt+F keystroke.
        /// </summary>
        private bool enableFullScreen;

        /// <summary>
        /// Tracks whether the automation handlers are subscribed, so AddWindowOpenedEvent adds them
        /// once and RemoveWindowOpenedEvent removes them only when present.
        /// </summary>
        private bool isWindowOpenAttached;

        /// <summary>
        /// Throttle timestamp for PressShareButton. Starting at MinValue lets the first call
        /// through.
        /// </summary>
        private DateTime _lastZoomShare = DateTime.MinValue;

        public static ZoomAutomation Default
        {
            get
            {
                if (_instance == null)
                    _instance = new ZoomAutomation();

                return _instance;
            }
        }

        public event EventHandler<LaunchedMeetingData> MeetingLaunchedEvent;

        public event EventHandler MeetingClosedEvent;

        /// <summary>
        /// Delegates to HandleWindows with activateVideo and fullScreen left false.
        /// </summary>
        public bool Handle(int retry = 10, bool handled = false)
        {
            return HandleWindows(retry, handled);
        }

        public ConferenceSystemType GetType()
        {
            return ConferenceSystemType.Zoom;
        }

        public bool CanHandle(string path, string parameters)
        {
            return path.ToLower().Contains(ProcessName.ToLower() + ".exe")
                    || path.ToLower().Contains($"zoommtg")
                    || path.ToLower().Contains($"zoom.us");
        }

        /// <summary>
        /// Returns true once any meeting-related window (content view, float toolbar, float video
        /// or wait-host) has been seen, retrying every 3 seconds until then.
        /// </summary>
        public bool HandleWindows(int retry = 10, bool videoConferenceHandled = false, bool activateVideo = false, bool fullScreen = false)
        {
            // Detaching first keeps windows opened during the scan from also reaching
            // AutomationWindowOpenEvent; the handlers are re-added at the end.
            RemoveWindowOpenedEvent();

            // Kept so windows that open later can honour the same full-screen choice.
            this.enableFullScreen = fullScreen;

            // Enumerates visible top-level windows of the helper process; the wrapper is disposed
            // when the scan ends.
            using (var procMon = new ProcessMonitorWrapperEx(ProcessName, true))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (windowElement != null)
                    {
                        // The main meeting view; seeing it counts as handled even when it is not
                        // moved.
                        if (windowElement.HasClassName("ZPContentViewWndClass"))
                        {
                            videoConferenceHandled = true;

                            // With an extended screen, the view named "Zoom" is moved only when it
                            // is not minimized and activateVideo is set. The return skips the
                            // generic placement below for it.
                            if (_hasExtend)
                            {
                                if (windowElement.Current.Name == "Zoom")
                                {
                                    if (!Interop.IsIconic(hWnd) && activateVideo)
                                    {
                                        Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                                        WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Zoom, false, WindowAlignmentEnum.Left);
                                        Interop.ShowWindow(hWnd, ShowWindowCommands.ShowMaximized);

                                        // Minimizing after maximizing leaves it maximized on its
                                        // screen for a later restore. A waiting-room child keeps
                                        // it visible.
                                        if (windowElement.FindAllDescendants("zWaitingRoomWndClass")?.Any() != true)
                                        {
                                            Interop.ShowWindow(hWnd, ShowWindowCommands.ShowMinimized);
                                        }
                                    }
                                    return;
                                }
                            }

                            // Restore before moving so the move applies to normal bounds, then
                            // maximize on the target screen.
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                            WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Zoom, false, WindowAlignmentEnum.Left);
                            Interop.ShowWindow(hWnd, ShowWindowCommands.ShowMaximized);

                            if (activateVideo)
                            {
                                // Sends ToggleCamera with value true instead of the plain null
                                // toggle.
                                InternalPressCameraButton(true);
                            }

                            // Alt+F is sent only when a title bar child is found and full screen
                            // was requested.
                            if (windowElement.FindFirstChildren(controlType: ControlType.TitleBar) != null && fullScreen)
                            {
                                KeySimulatorService.Default.Alt().KeyPress(Interop.VirtualKeys.F);
                            }
                        }
                        else if (windowElement.HasClassName("ZPFloatToolbarClass"))
                        {
                            // The floating toolbar counts as handled without any placement.
                            videoConferenceHandled = true;
                        }
                        else if (windowElement.HasClassName("ZPFloatVideoWndClass"))
                        {
                            videoConferenceHandled = true;
                            // The floating video window is restored and brought to the foreground.
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                            Interop.SetForegroundWindow(hWnd);
                        }
                        else if (windowElement.HasClassName("ZPRecordingConsentClass") && _hasConsole)
                        {
                            // Consent dialogs are mirrored only when a console screen exists.
                            OpenRecConfirmationZoomWindow(windowElement);
                        }
                        else if(windowElement.HasClassName("zWaitHostWndClass") && _hasConsole)
                        {
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                            WindowsHelper.MoveWindowToScreenByScreenType(hWnd, _screenDefinitions, ScreenDefinitionType.Console, WindowAlignmentEnum.Center | WindowAlignmentEnum.Middle);

                            if (windowElement.FindFirstChildren(controlType: ControlType.TitleBar) != null)
                            {
                                var joinBtn = windowElement.FindAllDescendants(controlType: ControlType.Button)?.ToList()?.ElementAtOrDefault(1);
                                if (joinBtn?.Invoke() == true) Logger.Debug("Join button invoked successfully");
                                else Logger.Debug("Join button invoked failed");
                            }
                            videoConferenceHandled = true;
                        }
                        else if (windowElement.HasClassName("zJoinAudioWndClass"))
                        {
                            // Closes the join-audio dialog by posting a close message to its
                            // handle.
                            Interop.SendMessageM(hWnd, (uint)WindowsMessageEnum.CLOSE, IntPtr.Zero, IntPtr.Zero);
                        }
                        else if (windowElement.HasClassName("zJoinMeetingFailedDlgClass"))
                        {
                            // The failed-join dialog is centered on the app screen and
                            // MeetingClosedEvent is raised with null sender and args.
                            WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Zoom, false, WindowAlignmentEnum.Center | WindowAlignmentEnum.Middle);
                            MeetingClosedEvent?.Invoke(null, null);
                        }
                    }
                });
            }

            // Recursive retry. For example, retry=10 allows up to ten more scans 3 seconds apart,
            // about 30 seconds. Each nested call detaches and re-adds the handlers, and the
            // isWindowOpenAttached flag keeps the outer AddWindowOpenedEvent from subscribing
            // twice.
            if (!videoConferenceHandled && retry > 0)
            {
                Thread.Sleep(3000);
                return HandleWindows(--retry, videoConferenceHandled, activateVideo, fullScreen);
            }
            else if (videoConferenceHandled)
            {
                // Once the meeting is found, video-conference keep-alive monitoring is switched
                // off.
                MonitoredProcessService.KeepAliveVideoConferenceMonitoring = false;
            }

            AddWindowOpenedEvent();
            return videoConferenceHandled;
        }

        /// <summary>
        /// Sends ToggleCamera with null data.
        /// </summary>
        public void PressCameraButton()
        {
            InternalPressCameraButton();
        }

        /// <summary>
        /// async void, so callers cannot await it; exceptions are caught and logged here.
        /// </summary>
        public async void PressShareButton(bool activate, int monitorIndex = 0, System.Action onComplete = null)
        {
            try
            {
                // Calls within 2 seconds of the previous accepted call are dropped whatever
                // activate is. For example, calls at 0 s and 1.5 s send once; a third at 2.1 s
                // sends again.
                if ((DateTime.Now - _lastZoomShare).TotalSeconds < 2)
                    return;

                // Stamped before the request is sent, so a call arriving while this one awaits is
                // also dropped.
                _lastZoomShare = DateTime.Now;

                // The primary screen's device name is sent as MonitorId. With no primary screen
                // this dereference throws and the call is only logged.
                var primaryScreen = ScreenHelper.EnumScreenDefinitions()
                    .FirstOrDefault(s => s.IsPrimary);

                var response = await pipeClient.SendPipeClientRequestAsync(new PipeClientRequest
                {
                    RequestKey = "ToggleMonitorShare",
                    RequestData = new { MonitorId = primaryScreen.DeviceName, Value = activate },
                    AttendResponse = true
                }, timeout: TimeSpan.FromSeconds(2));

                // onComplete runs only when sharing is switched on and the helper answers success
                // with true. Turning sharing off never invokes it.
                if (response.Success && response.ResponseData == true && activate)
                {
                    onComplete?.Invoke();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, nameof(PressShareButton));
            }
        }

        /// <summary>
        /// async void; StopMeeting is sent without waiting for a reply. If sending throws, the
        /// handlers stay attached and the list is kept.
        /// </summary>
        public async void CloseWindows()
        {
            try
            {
                if (pipeClient != null)
                {
                    await pipeClient?.SendPipeClientRequestAsync(new PipeClientRequest { RequestKey = "StopMeeting", AttendResponse = false }, timeout: TimeSpan.FromSeconds(2));

                    RemoveWindowOpenedEvent();
                    attendeeUsers.Clear();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, nameof(CloseWindows));
            }
        }

        /// <summary>
        /// Asks the calendar service for an instant meeting, using the meeting title or a default
        /// subject and the attendee emails. The result is handled in the callback.
        /// </summary>
        public void CreateInstantMeeting(string defaultPath, ISystemResourceService systemResourceService, ICalendarSharingService calendarService, MeetingState meeting, int durationInMinutes, bool passiveMonitor, int freeRoomDelay, Action<string, string> callbackUpdateMeeting = null)
        {
            string subject = meeting?.Title ?? VersionPropertiesDefinition.Instance.InstantMeetingString;
            var attendees = meeting?.Attendees?.Select(a => a.Email)?.ToList();

            calendarService.CreateZoomInstantMeeting(subject, durationInMinutes, attendees, (onlineMeetingUrl, zoomMeetingId) =>
            {
                // A URL means a meeting was created: a new MeetingState reuses the old id, the
                // meeting is launched, and the caller gets the meeting id and URL.
                if (!string.IsNullOrWhiteSpace(onlineMeetingUrl))
                {
                    meeting = new MeetingState(meeting?.Id, onlineMeetingUrl, ConferenceSystemType.Zoom, VersionPropertiesDefinition.Instance.ReservationInstantString, VersionPropertiesDefinition.Instance.InstantMeetingString, freeRoomDelay);
                    systemResourceService.LaunchOnlineMeeting(meeting, true, string.Empty, false, passiveMonitor);
                    callbackUpdateMeeting?.Invoke(zoomMeetingId.ToString(), onlineMeetingUrl);
                }
                else
                {
                    // With no URL, the default application path is launched without a meeting when
                    // one is configured. The caller then gets two empty strings either way.
                    if (!string.IsNullOrEmpty(defaultPath))
                    {
                        // Without a meeting, no meeting id is passed.
                        systemResourceService.LaunchSessionApplicationAsync(meeting?.Id, defaultPath, string.Empty, string.Empty, false, true, ApplicationType.Zoom, false, true, passiveMonitor, false, AppType.Production);
                    }
                    callbackUpdateMeeting?.Invoke(string.Empty, string.Empty);
                }
            });
        }

        public void ResetStates()
        {
        }

        public void AttachWindowsEvents(List<ScreenDefinition> screenDefinitions, IWhiteboardInteractionService whiteboardInteractionService, EventHandler<LaunchedMeetingData> meetingLaunched, EventHandler meetingClosed, object configuration = null)
        {
            // screenDefinitions must not be null, since the Any calls below would throw.
            _screenDefinitions = screenDefinitions;
            _whiteboardInteractionService = whiteboardInteractionService;
            _hasConsole = _screenDefinitions.Any(sd => sd.ScreenType == ScreenDefinitionType.Console);
            _hasExtend = _screenDefinitions.Any(sd => sd.ScreenType == ScreenDefinitionType.Extended);

            // Handlers are added, not replaced; each call to this method subscribes them again.
            MeetingLaunchedEvent += meetingLaunched;
            MeetingClosedEvent += meetingClosed;

            // Starts the helper afresh (any running instance is killed first) with dual-screen
            // mode equal to the extended-screen flag.
            TryInitializePipeClient(_screenDefinitions.Any(s => s.ScreenType == ScreenDefinitionType.Extended));
        }

        /// <summary>
        /// Verifica si alguna ventana visible del proceso Zoom tiene la clase ZPFloatToolbarClass.
        /// </summary>
        public bool IsShareRunning()
        {
            // The flag is set inside the callback. The enumeration is cancelled on the window
            // after the match, not at the match itself.
            bool found = false;
            using (var procMon = new ProcessMonitorWrapperEx(ProcessName, true))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (found) { procMon.Cancel(); return; }
                    if (windowElement != null && windowElement.HasClassName("ZPFloatToolbarClass"))
                        found = true;
                });
            }
            return found;
        }

        #region Private methods

        /// <summary>
        /// null sends a plain toggle; HandleWindows passes true. Errors are logged under the
        /// PressCameraButton name.
        /// </summary>
        public async void InternalPressCameraButton(bool? value = null)
        {
            try
            {
                await pipeClient.SendPipeClientRequestAsync(new PipeClientRequest
                {
                    RequestKey = "ToggleCamera",
                    AttendResponse = false,
                    RequestData = value
                }, timeout: TimeSpan.FromSeconds(2));
            }
            catch (Exception e)
            {
                Logger.Error(e, nameof(PressCameraButton));
            }
        }

        /// <summary>
        /// Runs after sharing begins or ends and acts only on meeting views. A return inside the
        /// lambda ends the current window's callback, not the enumeration.
        /// </summary>
        private void ResetWindowsPositionAfterSharing(bool inSharing, bool isSelf = true)
        {
            using (var procMon = new ProcessMonitorWrapperEx(ProcessName, true))
            {
                procMon.EnumVisibleWindows((windowElement, hWnd) =>
                {
                    if (windowElement != null)
                    {
                        if (windowElement.HasClassName("ZPContentViewWndClass"))
                        {
                            // Sharing began: every view is restored. The "Zoom" view goes to the
                            // Main screen when someone else shares (isSelf false); otherwise it is
                            // maximized on the app screen.
                            if (inSharing)
                            {
                                Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);

                                if (windowElement.Current.Name == "Zoom" && !isSelf)
                                {
                                    // Left placement first and then Maximized, on the same Main
                                    // screen.
                                    WindowsHelper.MoveWindowToScreenByScreenType(hWnd, _screenDefinitions, ScreenDefinitionType.Main, WindowAlignmentEnum.Left);
                                    WindowsHelper.MoveWindowToScreenByScreenType(hWnd, _screenDefinitions, ScreenDefinitionType.Main, WindowAlignmentEnum.Maximized);
                                }
                                else
                                {
                                    WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Zoom, false, WindowAlignmentEnum.Maximized);
                                }
                                Interop.ShowWindow(hWnd, ShowWindowCommands.ShowMaximized);
                                return;
                            }
                            else if (windowElement.Current.Name == "Zoom")
                            {
                                // Sharing ended: the "Zoom" view is moved and maximized, then
                                // minimized, only when not already minimized.
                                if (!Interop.IsIconic(hWnd))
                                {
                                    Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                                    WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Zoom, false, WindowAlignmentEnum.Left);
                                    Interop.ShowWindow(hWnd, ShowWindowCommands.ShowMaximized);
                                    Interop.ShowWindow(hWnd, ShowWindowCommands.ShowMinimized);
                                    return;
                                }
                            }
                            else
                            {
                                // Other meeting views return to the app screen, left-aligned and
                                // maximized.
                                Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                                WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Zoom, false, WindowAlignmentEnum.Left);
                                Interop.ShowWindow(hWnd, ShowWindowCommands.ShowMaximized);
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Fired for top-level windows of any process, filtered to the helper process. Repeats
        /// HandleWindows placement without activateVideo, so with an extended screen the "Zoom"
        /// view is placed and minimized whenever it is not minimized.
        /// </summary>
        private void AutomationWindowOpenEvent(object sender, AutomationEventArgs e)
        {
            try
            {
                var element = (sender as AutomationElement);
                if (element != null)
                {
                    var hWnd = (IntPtr)element.Current.NativeWindowHandle;
                    // GetProcessById throws when the process has already gone; the catch below
                    // logs it.
                    if (Process.GetProcessById(element.Current.ProcessId).ProcessName.Equals(ProcessName, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Debug($"AutomationWindowOpenEvent window name: {element.Current.Name}");
                        if (element.HasClassName("ZPContentViewWndClass"))
                        {
                            if (_hasExtend && element.Current.Name == "Zoom")
                            {
                                if (!Interop.IsIconic(hWnd))
                                {
                                    Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                                    WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Zoom, false, WindowAlignmentEnum.Left);
                                    Interop.ShowWindow(hWnd, ShowWindowCommands.ShowMaximized);

                                    if (element.FindAllDescendants("zWaitingRoomWndClass")?.Any() != true)
                                    {
                                        Interop.ShowWindow(hWnd, ShowWindowCommands.ShowMinimized);
                                    }
                                }
                            }
                            else
                            {
                                Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                                WindowsHelper.MoveWindowToScreenByAppType(hWnd, _screenDefinitions, ApplicationType.Zoom, false, WindowAlignmentEnum.Left);
                                Interop.ShowWindow(hWnd, ShowWindowCommands.ShowMaximized);
                                if (element.FindFirstChildren(controlType: ControlType.TitleBar) != null && this.enableFullScreen)
                                {
                                    KeySimulatorService.Default.Alt().KeyPress(Interop.VirtualKeys.F);
                                }
                            }
                        }
                        else if (element.HasClassName("ZPRecordingConsentClass") && _hasConsole)
                        {
                            OpenRecConfirmationZoomWindow(element);
                        }
                        else if (element.HasClassName("zWaitHostWndClass") && _hasConsole)
                        {
                            Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
                            WindowsHelper.MoveWindowToScreenByScreenType(hWnd, _screenDefinitions, ScreenDefinitionType.Console, WindowAlignmentEnum.Center | WindowAlignmentEnum.Middle);

                            if (element.FindFirstChildren(controlType: ControlType.TitleBar) != null)
                            {
                                var joinBtn = element.FindAllDescendants(controlType: ControlType.Button)?.ToList()?.ElementAtOrDefault(1);
                                if (joinBtn?.Invoke() == true) Logger.Debug("Join button invoked successfully");
                                else Logger.Debug("Join button invoked failed");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(AutomationWindowOpenEvent));
            }
        }

        /// <summary>
        /// Catches consent dialogs that gain focus without a window-opened event. It acts only with
        /// a console screen and swallows all errors.
        /// </summary>
        private void AutomationFocusChanged(object sender, AutomationFocusChangedEventArgs e)
        {
            try
            {
                var element = sender as AutomationElement;
                if (element != null && _hasConsole)
                {
                    // Si no es una ventana, rebotar al handle
                    if (element.Current.ControlType != ControlType.Window)
                    {
                        var hWnd = (IntPtr)element.Current.NativeWindowHandle;
                        if (hWnd == IntPtr.Zero) return;
                        element = AutomationElement.FromHandle(hWnd);
                    }

                    if (element != null)
                    {
                        // Substring match on the class name, unlike HasClassName elsewhere.
                        if (element.Current.ClassName.Contains("ZPRecordingConsentClass"))
                        {
                            OpenRecConfirmationZoomWindow(element);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a WPF copy of the helper's recording-consent dialog on the console monitor.
        /// Clicking a button in the copy invokes the matching button in the source dialog and then
        /// closes the copy.
        /// </summary>
        private void OpenRecConfirmationZoomWindow(AutomationElement windowElement)
        {
            try
            {
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    // Nothing happens when a mirror is already open or no console screen has a
                    // monitor handle.
                    if (recConfirmationZoomWindow == null)
                    {
                        var screenHandle = _screenDefinitions.FirstOrDefault(s => s.ScreenType == ScreenDefinitionType.Console)?.MonitorHandle;
                        if (screenHandle != null)
                        {
                            // Buttons are taken by position: the first is treated as confirm and
                            // the second as cancel.
                            var buttons = windowElement.FindAllDescendants(controlType: ControlType.Button)?.ToList();
                            var confirmButton = buttons[0];
                            var cancelButton = buttons[1];

                            recConfirmationZoomWindow = new RecConfirmationZoomWindow(screenHandle.Value);

                            recConfirmationZoomWindow.Unloaded += (sx, ex) =>
                            {
                                recConfirmationZoomWindow = null;
                            };

                            recConfirmationZoomWindow.OnCancel += (sx, ex) =>
                            {
                                try
                                {
                                    cancelButton?.DoDefaultAction();
                                    recConfirmationZoomWindow?.ForceClose();
                                }
                                catch (Exception)
                                {
                                }
                            };

                            recConfirmationZoomWindow.OnConfirm += (sx, ex) =>
                            {
                                try
                                {
                                    confirmButton?.DoDefaultAction();
                                    recConfirmationZoomWindow?.ForceClose();
                                }
                                catch (Exception)
                                {
                                }
                            };

                            // Closing the source dialog, for example when it is answered on the
                            // helper side, also closes the mirror.
                            Automation.AddAutomationEventHandler(WindowPattern.WindowClosedEvent, windowElement, global::Interop.UIAutomationClient.TreeScope.TreeScope_Element, (sx, ex) =>
                            {
                                try
                                {
                                    recConfirmationZoomWindow?.ForceClose();
                                }
                                catch
                                {
                                }
                            });

                            // The mirror shows the source dialog's title and the two button names.
                            recConfirmationZoomWindow.SetText(windowElement.Current.Name, confirmButton.Current.Name, cancelButton.Current.Name);
                            recConfirmationZoomWindow.Show();
                        }
                    }
                }
                else
                {
                    // Off the UI thread, the same call is queued on the dispatcher and this call
                    // returns at once.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { OpenRecConfirmationZoomWindow(windowElement); }));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the waiting-room window on the console monitor the first time. Later calls only
        /// push the current user list into it.
        /// </summary>
        private void OpenWaitingAttendeesZoomWindow()
        {
            try
            {
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    var screenHandle = _screenDefinitions.FirstOrDefault(s => s.ScreenType == ScreenDefinitionType.Console)?.MonitorHandle;
                    if (screenHandle != null)
                    {
                        if (waitingAttendeesZoomWindow == null)
                        {
                            waitingAttendeesZoomWindow = new WaitingAttendeesZoomWindow(screenHandle.Value);

                            waitingAttendeesZoomWindow.Unloaded += (sx, ex) =>
                            {
                                waitingAttendeesZoomWindow = null;
                            };

                            waitingAttendeesZoomWindow.OnCancel += (sx, ex) =>
                            {
                                waitingAttendeesZoomWindow?.ForceClose();
                            };

                            waitingAttendeesZoomWindow.OnConfirm += (sx, ex) =>
                            {
                                try
                                {
                                    // Fire-and-forget; TryAdmitAllAsync catches and logs its own
                                    // errors.
                                    _ = TryAdmitAllAsync();
                                    waitingAttendeesZoomWindow?.ForceClose();
                                }
                                catch (Exception)
                                {
                                }
                            };

                            // The shared attendeeUsers list is passed in.
                            waitingAttendeesZoomWindow.SetUsers(attendeeUsers);
                            waitingAttendeesZoomWindow.Show();
                        }
                        else
                        {
                            waitingAttendeesZoomWindow.SetUsers(attendeeUsers);
                        }
                    }
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { OpenWaitingAttendeesZoomWindow(); }));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes and forgets the waiting-room window on the dispatcher thread; it is used when the
        /// last waiting user leaves.
        /// </summary>
        private void CloseWaitingAttendeesZoomWindow()
        {
            try
            {
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    waitingAttendeesZoomWindow?.ForceClose();
                    waitingAttendeesZoomWindow = null;
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { CloseWaitingAttendeesZoomWindow(); }));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends AdmitAll without waiting for a reply; it is skipped when no pipe client exists.
        /// </summary>
        private async Task TryAdmitAllAsync()
        {
            try
            {
                if (pipeClient != null)
                {
                    await pipeClient.SendPipeClientRequestAsync(new PipeClientRequest { RequestKey = "AdmitAll", AttendResponse = false }, timeout: TimeSpan.FromSeconds(2));
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "AdmitAllAsync");
            }
        }
        /// <summary>
        /// Restarts the helper on a worker thread, then connects the pipe, subscribes to server
        /// events and sends the Initialize handshake. Any failure along the way is logged rather
        /// than thrown.
        /// </summary>
        public async void TryInitializePipeClient(bool enableDualScreenMode)
        {
            try
            {
                var zoomAutomationService = await Task.Run(() =>
                {
                    // Kills any existing helper process tree, then polls every 100 ms until no
                    // process with that name remains.
                    ProcessExtensions.TryKillProcessTree("ZoomAutomationService.exe");
                    while (Process.GetProcessesByName(ProcessName).Any()) System.Threading.Thread.Sleep(100);

                    Logger.Debug($"{ProcessName} starting");
                    var automationPath = FileUtils.GetAbsolutePath("{AppFolder}/Automation/ZoomAutomationService.exe");
                    if (!File.Exists(automationPath))
                        throw new Exception($"ZoomAutomationService.exe not found in /Automation folder");

                    var automation = Process.Start(automationPath);
                    // Only catches a process that has already exited right after Start.
                    if (automation.HasExited)
                        throw new Exception($"{ProcessName} process starting failed");

                    Logger.Debug($"{ProcessName} started");
                    return automation;
                });

                if (zoomAutomationService != null)
                {
                    zoomAutomationService.EnableRaisingEvents = true;
                    // When the helper exits, the pipe is dropped and the whole start sequence runs
                    // again with the same flag, unless SystemResourceService.SideAppKilled is set.
                    zoomAutomationService.Exited += (sx, ex) =>
                    {
                        pipeClient?.Stop();
                        pipeClient = null;

                        if (!SystemResourceService.SideAppKilled)
                        {
                            Logger.Debug($"{ProcessName} exited");
                            TryInitializePipeClient(enableDualScreenMode);
                        }
                    };

                    // Any earlier client is stopped before a new one replaces it. AutoReconnect
                    // lets the pipe library reconnect it.
                    pipeClient?.Stop();
                    pipeClient = new NamedPipeClient<string>(ProcessName) { AutoReconnect = true };
                    pipeClient.Start();
                    // Waits up to 20 seconds for the pipe. The handler is attached after this, so
                    // events sent earlier are not handled.
                    pipeClient.WaitForConnection(TimeSpan.FromSeconds(20));
                    pipeClient.ServerMessage += PipeClient_ServerMessage;

                    // Initialize carries credentials, the room name from the computer name and the
                    // dual-screen flag, and waits up to 20 seconds for a reply.
                    var handshake = await pipeClient.SendPipeClientRequestAsync(new PipeClientRequest { RequestKey = "Initialize", AttendResponse = true, RequestData = new { AppKey = "YOUR_ZOOM_SDK_KEY", AppSecret = "YOUR_ZOOM_SDK_SECRET", RoomName = ComputerHelper.ExtractComputerName(), EnableDualScreenMode = enableDualScreenMode } }, timeout: TimeSpan.FromSeconds(20));

                    // Success needs both a successful response and a true payload; anything else
                    // ends in the exception below and is logged.
                    if (handshake.Success && (bool)handshake.ResponseData)
                    {
                        Logger.Debug($"{ProcessName} initialized");
                        return;
                    }

                    throw new Exception($"{ProcessName} not initialized");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, nameof(TryInitializePipeClient));
            }
        }

        /// <summary>
        /// Handles events pushed by the helper. Only messages that start with "{" and contain
        /// "EventKey" past the first character are parsed; replies to requests go elsewhere.
        /// </summary>
        private void PipeClient_ServerMessage(NamedPipeConnection<string, string> connection, string message)
        {
            try
            {
                if (message?.StartsWith("{") == true && message.IndexOf("\"EventKey\"", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    var evt = JsonConvert.DeserializeObject<PipeServerEvent>(message);

                    switch (evt.EventKey)
                    {
                        case "WindowCreated":
                            break;
                        case "TokenUpdated":
                            Logger.Debug("TokenUpdated");
                            break;
                        case "AuthenticationReturn":
                            Logger.Debug($"AuthenticationReturn {evt.EventData}");
                            break;
                        case "InMeetingChanged":
                            var inMeetingChanged = (bool)evt.EventData;
                            break;
                        // A status ending in "_Begin" or "_End" repositions windows. For example,
                        // a status containing "_Self_" and ending "_Begin" calls
                        // ResetWindowsPositionAfterSharing(true, true).
                        case "SharingStatusChanged":
                            Logger.Debug($"AuthenticationReturn {evt.EventData}");
                            var status = (string)evt.EventData ?? "";
                            bool isBegin = status.EndsWith("_Begin", StringComparison.OrdinalIgnoreCase);

                            if (isBegin || status.EndsWith("_End", StringComparison.OrdinalIgnoreCase))
                            {
                                bool inSelf = status.Contains("_Self_");
                                // Blocks this message thread for 500 ms before moving windows.
                                System.Threading.Thread.Sleep(500);
                                ResetWindowsPositionAfterSharing(isBegin, inSelf);
                            }
                            break;
                        case "MeetingStatusChanged":
                            var meetingStatus = (string)evt.EventData ?? "";
                            // Only the exact "MEETING_STATUS_ENDED" status raises
                            // MeetingClosedEvent (with this as sender) and clears the waiting
                            // list.
                            if (meetingStatus == "MEETING_STATUS_ENDED")
                            {
                                MeetingClosedEvent?.Invoke(this, EventArgs.Empty);
                                attendeeUsers.Clear();
                            }
                            break;
                        case "WatingRoomUserJoin":
                            // Users are tracked only when a console screen exists; each join opens
                            // the window or refreshes it.
                            if (_hasConsole)
                            {
                                var user = (evt.EventData as JObject)?.ToObject<ZoomMeetingUser>();
                                if (user != null)
                                {
                                    attendeeUsers.Add(user);
                                    OpenWaitingAttendeesZoomWindow();
                                }
                            }
                            break;
                        case "WatingRoomUserLeft":
                            {
                                // Removes every entry with a matching UserId, then closes the
                                // window when the list is empty. This part runs whatever the
                                // console flag is.
                                var userId = (string)evt.EventData ?? "";
                                attendeeUsers.RemoveAll(u => u.UserId == userId);
                            }
                            if (attendeeUsers.Count <= 0)
                            {
                                CloseWaitingAttendeesZoomWindow();
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(PipeClient_ServerMessage));
            }
        }

        /// <summary>
        /// Unsubscribes the window-opened handler and, with a console screen, the focus handler.
        /// The finally clears the flag even if removal throws, so the next add subscribes again.
        /// </summary>
        private void RemoveWindowOpenedEvent()
        {
            try
            {
                if (isWindowOpenAttached)
                {
                    Automation.RemoveAutomationEventHandler(WindowPattern.WindowOpenedEvent, AutomationElement.RootElement, AutomationWindowOpenEvent);
                    if (_hasConsole)
                    {
                        Automation.RemoveAutomationFocusChangedEventHandler(AutomationFocusChanged);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally { isWindowOpenAttached = false; }
        }

        /// <summary>
        /// The flag is set before subscribing. Children of the root element are top-level windows,
        /// so AutomationWindowOpenEvent sees windows of every process.
        /// </summary>
        private void AddWindowOpenedEvent()
        {
            if (!isWindowOpenAttached)
            {
                isWindowOpenAttached = true;
                Automation.AddAutomationEventHandler(WindowPattern.WindowOpenedEvent, AutomationElement.RootElement, global::Interop.UIAutomationClient.TreeScope.TreeScope_Children, AutomationWindowOpenEvent);
                if (_hasConsole)
                {
                    Automation.AddAutomationFocusChangedEventHandler(AutomationFocusChanged);
                }
            }
        }

        #endregion Private methods
    }
}
