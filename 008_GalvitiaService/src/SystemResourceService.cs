/*
 * Launches, tracks and kills the external processes of a meeting-room host: conference clients,
 * local helper apps, the whiteboard and camera tools. It also minimizes other windows and
 * registers Windows scheduled tasks. Launches are passed to one of two MonitoredProcessService
 * instances, one for session apps and one for profile apps, and each launch runs on a background
 * task; both instances get the same whitelist, built in the constructor. LaunchOnlineMeeting
 * rewrites a meeting URL for each conference system and hands it to the session monitor, falling
 * back to the raw URL when no branch succeeds. The Zoom and Webex branches use managers that must
 * first be supplied through SetupZoomManager and SetupWebexManager. The static SideAppKilled flag
 * ties KillSideApplications to the restart-on-exit handler in FirstLaunchWhiteboard.
 */
using Microsoft.Win32.TaskScheduler;
using Galvitia.Core;
using Galvitia.Service.Automation;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using Galvitia.VC.Webex;
using Galvitia.VC.Zoom;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Automation;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Galvitia.Service.Data;
using Windows.System;
using UIA = UIAComWrapper;
using Action = System.Action;
using Task = System.Threading.Tasks.Task;

namespace Galvitia.Service
{
    using Galvitia.Service.Helper;
    public class SystemResourceService : ISystemResourceService
    {
        /// <summary>
        /// Static, so it is shared by every instance. KillSideApplications sets it and
        /// FirstLaunchWhiteboard clears it just before starting the whiteboard; while it is true,
        /// the whiteboard's Exited handler does not restart the process.
        /// </summary>
        public static bool SideAppKilled { get; private set; }

        /// <summary>
        /// Holds meeting apps launched through LaunchSessionApplicationAsync. When an extend
        /// monitor is present, MinimizeAllWindows leaves the windows of its close-requested
        /// processes alone.
        /// </summary>
        public MonitoredProcessService MonitoredSession { get; private set; }

        /// <summary>
        /// Holds apps launched through LaunchProfileApplicationAsync; it is closed separately from
        /// the session monitor.
        /// </summary>
        public MonitoredProcessService MonitoredProfile { get; private set; }

        private readonly IWhiteboardInteractionService _whiteboardInteractionService;

        /// <summary>
        /// True only when screenDefinitions contains an Extend entry. It changes which windows
        /// MinimizeAllWindows skips and sets the pip= query value in browser-based meeting
        /// launches.
        /// </summary>
        private readonly bool _extendMonitorIsPresent;

        /// <summary>
        /// Run by OpenTaskSwitcherAfterScreenShare; when null, that method does nothing.
        /// </summary>
        private readonly Action _openTaskSwitcherAfterScreenShare;

        private bool _useTeamsClient;

        /// <summary>
        /// Stays null until SetupWebexManager is called; LaunchOnlineMeeting then opens Webex URLs
        /// directly instead of building an app URL.
        /// </summary>
        private WebexManager _webexManager;

        /// <summary>
        /// Stays null until SetupZoomManager is called; without it, Zoom launches carry no token.
        /// </summary>
        private ZoomManager _zoomManager;

        /// <summary>
        /// Read once when the type is initialized; MinimizeAllWindows uses it to leave this
        /// process's own windows untouched.
        /// </summary>
        private static readonly int _currentProcessId = Process.GetCurrentProcess().Id;

        /// <summary>
        /// A random 8.3-style name with its extension removed, under the temp path, chosen once per
        /// instance. It is passed to Chrome as --user-data-dir for Teams web launches, so those
        /// windows use a profile folder of their own.
        /// </summary>
        private string _teamsTempDataFolder = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));

        public SystemResourceService(
            IWhiteboardInteractionService whiteboardInteractionService = null,
            string whitelistProcesses = null,
            bool cleanUpProcesses = true,
            bool useTeamsClient = false,
            int forcefullyCleanUpTimeout = 0,
            List<ScreenDefinition> screenDefinitions = null,
            Action openTaskSwitcherAfterScreenShare = null)
        {
            _whiteboardInteractionService = whiteboardInteractionService;
            _useTeamsClient = useTeamsClient;
            // For example, a list with one Extend entry and one other entry gives true; a null or
            // empty list gives false.
            _extendMonitorIsPresent = screenDefinitions != null && screenDefinitions.Any(s => s.ScreenType == ScreenDefinitionType.Extend);
            _openTaskSwitcherAfterScreenShare = openTaskSwitcherAfterScreenShare;

            // Base whitelist passed to both monitors. Entries from the whitelistProcesses argument
            // are appended to it.
            var whitelistProcessesList = new List<string>() {
                "SMARTTeamWorks",
                "airserver",
                "whiteboard",
                "msvsmon",
                "runtimebroker",
                "conhost",
                "vbcscompiler",
                "scriptedsandbox64",
                "zoomautomationservice",
                "SMARTTeamWorks-trackpad",
                "SMARTTeamWorks-keyboard",
                "peldalix",
                "settings"
            };

            // Splits on commas and drops empty entries, so "a,,b" adds "a" and "b". Entries are
            // not trimmed, so "a, b" adds " b" with its leading space.
            if (!string.IsNullOrWhiteSpace(whitelistProcesses))
                whitelistProcessesList.AddRange(whitelistProcesses.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));


            // Both monitors receive the same list object and the same cleanup settings.
            MonitoredSession = new MonitoredProcessService(whitelistProcessesList, cleanUpProcesses, forcefullyCleanUpTimeout, screenDefinitions);
            MonitoredProfile = new MonitoredProcessService(whitelistProcessesList, cleanUpProcesses, forcefullyCleanUpTimeout, screenDefinitions);
        }

        public static string GetAssemblyDirectory()
        {
            // CodeBase is a file URI, so its path is percent-escaped. Unescaping turns
            // "/C:/App%20Dir/x.dll" into "/C:/App Dir/x.dll", and GetDirectoryName then drops the
            // file name.
            UriBuilder uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
        }

        public static void KillSideApplications()
        {
            // The flag is set before anything is killed, so the whiteboard's Exited handler
            // already sees it when the process dies and does not restart it.
            SideAppKilled = true;
            AirServerHelper.Instance.Stop();
            PeopleCountHelper.Instance.Stop();
            KillProcessByName("Settings", 0);
            KillProcessByName("Whiteboard", 0);
            KillProcessByName("ZoomAutomationService", 0);
            KillProcessByName("PeldaLix", 0);
            KillProcessByName("SMARTTeamWorks-Keyboard", 0);
        }

        /// <summary>
        /// Matches processes by name without the ".exe" extension. A skipProcessId of 0 kills every
        /// match; otherwise the process with that id is spared. A failed kill is logged and the
        /// loop goes on with the next process.
        /// </summary>
        public static void KillProcessByName(string name, int skipProcessId = 0)
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    if (skipProcessId == 0 || skipProcessId != p.Id)
                        p.Kill();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Unable to kill process with name: " + name);
                }
            }
        }

        /// <summary>
        /// Runs "taskkill /IM name /F /T", which forcibly ends the named image and its child
        /// processes. The return value shows whether a matching process existed before taskkill
        /// ran, not whether taskkill succeeded. The name may include ".exe": the lookup strips the
        /// extension, while taskkill gets the name as given. Any exception returns false.
        /// </summary>
        public static bool KillProcessTreeByName(string processName)
        {
            bool found= false;
            try 
            {
                found = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)).Length > 0;

                var startInfo = new ProcessStartInfo();
                startInfo.FileName = "taskkill";
                startInfo.Arguments = "/IM \"" + StripQuotes(processName) + "\" /F /T";
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;

                using (Process p = Process.Start(startInfo))
                {
                    p.WaitForExit(); // this has to be a sync call!
                }
            } 
            catch 
            {
                found=false;
            }
            return found;
        }

        public static bool KillProcessTreeByName(string processName, TimeSpan maxWaitingTime)
        {
            bool killed = false;
            try
            {
                // Polls every 10 ms after taskkill until no process with the name remains or
                // maxWaitingTime has passed; a 2-second limit allows about 200 polls. The result
                // is still only the found flag from the single-argument overload, so a process
                // that outlives the wait is not reported.
                killed = KillProcessTreeByName(processName);

                if (killed)
                {
                    DateTime lastTime = DateTime.Now;

                    while (DateTime.Now - lastTime < maxWaitingTime)
                    {
                        Thread.Sleep(10);

                        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)).Length == 0)
                            break;
                    }
                }
            }
            catch { }
            return killed;
        }

        /// <summary>
        /// Removes double quotes so a value can't close the quoted argument it is placed in; null
        /// stays null.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value?.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Backslash-escapes quotes for schtasks /TR, so C:\a "b" becomes C:\a \"b\"; null stays
        /// null.
        /// </summary>
        private static string EscapeQuotes(string value)
        {
            return value?.Replace("\"", "\\\"");
        }

        /// <summary>
        /// Percent-encodes quote, space, tab, CR and LF so a URL stays one Chrome --app argument;
        /// "a b" becomes "a%20b". Other characters, including an existing %, are left as they are.
        /// </summary>
        private static string EncodeUrlArgument(string value)
        {
            return value?.Replace("\"", "%22").Replace(" ", "%20").Replace("\t", "%09").Replace("\r", "%0D").Replace("\n", "%0A");
        }

        public void SetupZoomManager(ZoomManager zoomManager)
        {
            _zoomManager = zoomManager;
        }

        public void SetupWebexManager(WebexManager webexManager)
        {
            _webexManager = webexManager;
        }

        public void MinimizeAllWindows()
        {
            // Handles of windows whose processes either monitor has asked to close; they are only
            // consulted when an extend monitor is present.
            var conferenceProcesses = MonitoredSession.ProcessesCloseRequest.SelectMany(p => p.MainWindowHandle).ToList();
            conferenceProcesses.AddRange(MonitoredProfile.ProcessesCloseRequest.SelectMany(p => p.MainWindowHandle));

            var ignoreProcessName = new List<string>()
            {
                "teams",
                "zoom",
                "zoomautomationservice",
                "atmgr",
                "g2mui"
            };

            var ignoreWindowTitleExtendMonitor = new List<string>()
            {
                "Meet",
                "Microsoft Teams"
            };
           

            var ignoreProcessNameWhenExtend = new List<string>()
            {
                "whiteboard",
                "teamviewer",
                "smartink"
            };

            var ignoreWindowTitle = new List<string>
            {
                "ZPToolBarParentWnd",
            };

            foreach (var window in WindowsHelper.EnumerateWindows())
            {
                // Skips this process's own windows and windows that are already minimized.
                if (window.ProcessId != _currentProcessId && window.State != ShowWindowCommands.ShowMinimized)
                {
                    // Only with an extend monitor: conference windows, the listed conference
                    // processes, and Chrome windows whose title contains "Meet" or "Microsoft
                    // Teams" stay visible.
                    if (_extendMonitorIsPresent)
                    {
                        if (conferenceProcesses.Contains(window.Handle) || ignoreProcessName.Any(i => i.Equals(window.ProcessName, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        if (window.ProcessName?.Equals("chrome", StringComparison.OrdinalIgnoreCase) == true && ignoreWindowTitleExtendMonitor.Any(i => window.Title.Contains(i, StringComparison.OrdinalIgnoreCase)))
                            continue;
                    }

                    // The process list here is applied whether or not an extend monitor is
                    // present; the title list matches whole titles, ignoring case.
                    if (!ignoreProcessNameWhenExtend.Any(i => i.Equals(window.ProcessName, StringComparison.OrdinalIgnoreCase)) && !ignoreWindowTitle.Any(i => i.Equals(window.Title, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Teams windows are inspected through UI Automation, and a
                        // picture-in-picture window is left visible. If automation throws, the
                        // exception is swallowed and the window is minimized.
                        if(string.Equals(window.ProcessName, "teams", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                var element = UIA.AutomationElement.FromHandle(window.Handle);
                                if (TeamsAutomation.Default.IsPipWindow(element))
                                    continue;
                            }
                            catch (Exception) { }
                        }

                        // ForceMinimize minimizes the window even when its owning thread is not
                        // responding.
                        Interop.ShowWindow(window.Handle, ShowWindowCommands.ForceMinimize);
                    }
                }
            }
        }

        public void CreateTaskOnLogon(string name, string pathToExecute, string userSid, TimeSpan delay)
        {
            try
            {
                SecurityIdentifier sid = new SecurityIdentifier(userSid);
                string username = sid.Translate(typeof(NTAccount)).ToString();

                LogonTrigger logonTrigger = (LogonTrigger)Trigger.CreateTrigger(TaskTriggerType.Logon);
                logonTrigger.UserId = username;
                logonTrigger.Delay = delay;

                ExecAction action = (ExecAction)global::Microsoft.Win32.TaskScheduler.Action.CreateAction(TaskActionType.Execute);
                action.Path = pathToExecute;

                global::Microsoft.Win32.TaskScheduler.Task task = TaskService.Instance.AddTask(name,
                    logonTrigger,
                    action,
                    username,
                    null,
                    TaskLogonType.InteractiveToken);

                task.Definition.Principal.RunLevel = TaskRunLevel.Highest;
                task.RegisterChanges();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "CreateTaskOnLogon");
            }
        }

        public void DeleteTask(string name)
        {
            try
            {
                // The false argument keeps the library from throwing when no task has that name.
                TaskService.Instance.RootFolder.DeleteTask(name, false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "DeleteTask");
            }
        }

        /// <summary>
        /// Registers, through schtasks, a daily task that runs as SYSTEM at the highest run level;
        /// /F replaces any task with the same name. The time is formatted as 24-hour HH:mm, so
        /// 14:05:30 becomes /ST 14:05. The method waits at most 3 seconds and then continues
        /// without checking the exit code; errors are logged.
        /// </summary>
        public void CreateTaskDaily(string name, string pathToExecute, DateTime time)
        {
            try
            {
                var process = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        FileName = "SCHTASKS.exe",

                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = $@"/Create /SC DAILY /TN ""{StripQuotes(name)}"" /RU ""SYSTEM"" /TR ""{EscapeQuotes(pathToExecute)}"" /ST {time:HH:mm} /F /RL HIGHEST"
                    }
                };

                process.Start();
                process.WaitForExit(3000);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "CreateTaskDaily");
            }
        }

        /// <summary>
        /// Registers a task set to run once at the given start time, with name quotes stripped and
        /// path quotes escaped. There is no try block, so a failure to start schtasks propagates to
        /// the caller. It waits at most 3 seconds.
        /// </summary>
        public void CreateTaskOnDemand(string name, string pathToExecute)
        {
            var process = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    FileName = "SCHTASKS.exe",
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = "/create /sc once /st 00:01:00 /tn \"" + StripQuotes(name) + "\" /tr \"" + EscapeQuotes(pathToExecute) + "\""
                }
            };

            process.Start();
            process.WaitForExit(3000);
        }

        /// <summary>
        /// Deletes the named task; /F suppresses the confirmation prompt. It waits at most 3
        /// seconds, and failures are only logged.
        /// </summary>
        public void RemoveTaskToExecute(string name)
        {
            try
            {
                var process = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        FileName = "SCHTASKS.exe",
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = "/Delete /TN \"" + StripQuotes(name) + "\" /F"
                    }
                };

                process.Start();
                process.WaitForExit(3000);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RemoveTaskToExecute");
            }
        }

        /// <summary>
        /// Returns as soon as the work is queued. The launch and monitoring run on a thread-pool
        /// task, so exceptions inside it are not seen by the caller.
        /// </summary>
        public void LaunchSessionApplicationAsync(
            string meetingId,
            string path,
            string parameters = "",
            string processName = "",
            bool setForeground = false,
            bool setMaximized = false,
            ApplicationType appType = ApplicationType.Local,
            bool running = false, bool useShellExecute = true,
            bool passiveMonitor = false,
            bool ignoreDuplicate = false,
            AppType appTypeW = AppType.None)
        {
            Task.Run(() => MonitoredSession.LaunchedAppAndMonitor(meetingId, path, parameters, processName, setForeground, setMaximized, appType, running, useShellExecute, passiveMonitor, ignoreDuplicate, appTypeW));
        }

        public void KillAllSessionProcessCloseRequested()
        {
            // Delegates to the session monitor, which holds the processes that were asked to
            // close.
            MonitoredSession.KillAllProcessCloseRequested();
        }

        public void KillAllSessionProcessLaunched(ConferenceSystemType? ignoreConferenceSystem = null)
        {
            // Closes session processes, optionally sparing one conference system. It differs from
            // CloseAllVideoConferences only in the first Close flag.
            MonitoredSession.Close(true, true, ignoreConferenceSystem);
        }
        public void CloseAllVideoConferences()
        {
            MonitoredSession.Close(false, true);

        }

        /// <summary>
        /// Unlike the session launcher, this always passes useShellExecute true, ignoreDuplicate
        /// false and AppType.None.
        /// </summary>
        public void LaunchProfileApplicationAsync(string meetingId, string path, string parameters = "", string processName = "", bool setForeground = false, bool setMaximized = false, ApplicationType appType = ApplicationType.Local, bool running = false, bool passiveMonitor = false)
        {
            Task.Run(() => MonitoredProfile.LaunchedAppAndMonitor(meetingId, path, parameters, processName, setForeground, setMaximized, appType, running, true, passiveMonitor, false, AppType.None));
        }

        public void KillAllProfileProcessCloseRequested()
        {
            MonitoredProfile.KillAllProcessCloseRequested();
        }

        public void KillAllProfileProcessLaunched()
        {
            // Uses Close(true, false), whereas the session equivalent passes true for both flags.
            MonitoredProfile.Close(true, false);
        }

        /// <summary>
        /// async void, so callers can't await it; the try blocks around each branch keep launch
        /// errors inside the method. firedOnlineMeeting becomes true only when a branch gets
        /// through its launch call without throwing; otherwise the raw URL is launched at the end.
        /// </summary>
        public async void LaunchOnlineMeeting(MeetingState meeting, bool setMaximized = true, string processName = "", bool running = false, bool passiveMonitor = false)
        {
            var firedOnlineMeeting = false;
            var url = meeting.OnlineMeetingUrl;
            var meetingType = meeting.OnlineMeetingType;
            Logger.Debug("LaunchOnlineMeeting - " + url);

            switch (meetingType)
            {
                case ConferenceSystemType.MicrosoftTeams:
                    try
                    {
                        if (_useTeamsClient)
                        {
                            url = url.Replace("http://", "msteams://");
                            url = url.Replace("https://", "msteams://");
                            url = url.Replace("&anon=true", "");
                            url += "&anon=true";
                            LaunchSessionApplicationAsync(meeting.Id, url, "", "Teams", false, setMaximized, ApplicationType.Web, false, false, passiveMonitor);
                        }
                        else
                        {
                            var computerRoomName = HttpUtility.UrlPathEncode(ComputerHelper.ExtractComputerName());
                            url = url.Replace("/l/", "/_#/l/");
                            url = url.Replace("/meet/", "/_#/meet/");
                            url = url.Replace("&anon=true", "");
                            url = url.Replace("&msLaunch=true", "&msLaunch=false");
                            url = url + "&anon=true" + "&autojoin=true" + "&roomname=" + computerRoomName;

                           
                           
                            // Opens the URL as a Chrome app window with a fixed profile directory
                            // name, the per-instance temp user-data folder and a disk cache of 1
                            // byte. It is monitored under the process name "chrome".
                            LaunchSessionApplicationAsync(meeting.Id, "chrome.exe",  "--app=" + EncodeUrlArgument(url)  + " --profile-directory=\"SMART TeamWorks\""  + " --user-data-dir=\"" + _teamsTempDataFolder  + "\"" + " --disk-cache-size=1",  "chrome", false, setMaximized, ApplicationType.Web, false, true, passiveMonitor);
                        }
                        firedOnlineMeeting = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "LaunchOnlineMeeting - Unable to launch meeting application with path " + url);
                    }
                    break;
                case ConferenceSystemType.Zoom:
                    try
                    {
                        // Each query blocks this thread until it finishes. The vzoommtg scheme is
                        // preferred and zoommtg is tried next; when neither is available,
                        // zoomProtocol stays null and the original URL is launched unchanged with
                        // no token.
                        var nativeQuery = Task.Run(async () => await Launcher.QueryUriSupportAsync(new Uri("vzoommtg:"), LaunchQuerySupportType.Uri)).Result;
                        string zoomProtocol = null;
                        if (nativeQuery == LaunchQuerySupportStatus.Available)
                        {
                            zoomProtocol = "vzoommtg://zoom.us/join?confno={0}&zc=0";
                        }
                        else
                        {
                            var nonNativeQuery = Task.Run(async () => await Launcher.QueryUriSupportAsync(new Uri("zoommtg:"), LaunchQuerySupportType.Uri)).Result;
                            if (nonNativeQuery == LaunchQuerySupportStatus.Available)
                                zoomProtocol = "zoommtg://zoom.us/join?confno={0}&zc=0";
                        }

                        if (!String.IsNullOrEmpty(zoomProtocol))
                        {
                            String meetingUrl = meeting.Urls?.FirstOrDefault(f => f.Contains("/j/") || f.Contains("/join")) ?? meeting.OnlineMeetingUrl;
                            if (meetingUrl.Contains("zoom.us") && !meetingUrl.Contains("zoommtg://"))
                            {
                                String meetingID = meetingUrl.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                                                             .Last().Replace('?', '&');
                                url = String.Format(zoomProtocol, meetingID);
                            }

                            if (_zoomManager != null)
                            {
                                // The token is URL-encoded and appended with "&", and only when a
                                // protocol was found and a manager is set.
                                var token = await _zoomManager.AuthorizeZoomUser(false);

                                url = url + "&token=" + HttpUtility.UrlEncode(token);
                            }
                        }

                        // Runs whether or not a protocol was found; the Zoom process is monitored
                        // by the name "Zoom".
                        LaunchSessionApplicationAsync(meeting.Id, url, "", "Zoom", false, setMaximized, ApplicationType.Web, false, true, passiveMonitor);
                        firedOnlineMeeting = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "LaunchOnlineMeeting - Unable to launch meeting application with path " + url);
                    }
                    break;
                case ConferenceSystemType.Webex:
                    try
                    {
                        if (_webexManager != null)
                        {
                            var computerRoomName = ComputerHelper.ExtractComputerName();
                            // The manager builds the app URL from the meeting URL, the computer
                            // name and the meeting password; the result opens as a Chrome app
                            // window.
                            var appUrl = await _webexManager.GenerateAppUrlAsync(url, computerRoomName, meeting.OnlineMeetingPassword);
                            var arguments = "--app=" + EncodeUrlArgument(appUrl);
                            LaunchSessionApplicationAsync(meeting.Id, "chrome.exe", arguments, "chrome", false, setMaximized, ApplicationType.Web, false, true, passiveMonitor);
                        }
                        else
                        {  
                            // Without a manager the meeting URL is opened directly and monitored
                            // under the process name "atmgr".
                            LaunchSessionApplicationAsync(meeting.Id, url, "", "atmgr", false, setMaximized, ApplicationType.Web, false, true, passiveMonitor);
                        }
                        firedOnlineMeeting = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "LaunchOnlineMeeting - Unable to launch meeting application with path " + url);
                    }
                    break;
                case ConferenceSystemType.JabberVideo:
                case ConferenceSystemType.VidyoConferencingIn:
                case ConferenceSystemType.Skype4Business:
                case ConferenceSystemType.Lifesize:
                case ConferenceSystemType.LinkRT3:
                case ConferenceSystemType.Blizz:
                case ConferenceSystemType.MicrosoftTeamsWeb:
                case ConferenceSystemType.BlueJeans:
                    try
                    {
                        var computerRoomName = HttpUtility.UrlPathEncode(ComputerHelper.ExtractComputerName());
                        var arguments = $"--app={EncodeUrlArgument(url)}{(url.Contains('?') ? '&' : '?')}autojoin=true&roomname={computerRoomName}&pip={!_extendMonitorIsPresent}";
                        LaunchSessionApplicationAsync(meeting.Id, "chrome.exe", arguments, "chrome", false, setMaximized, ApplicationType.Web, false, true, passiveMonitor);
                        firedOnlineMeeting = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "LaunchOnlineMeeting - Unable to launch meeting application with path " + url);
                    }
                    break;
                case ConferenceSystemType.SMARTMeetingPro:
                    try
                    {
                        // When no whiteboard service was given, nothing is opened, yet the flag is
                        // still set, so the fallback launch does not run.
                        _whiteboardInteractionService?.OpenWebConference(meeting.OnlineMeetingUrl, meeting.WhiteboardSharedMeetingId);
                        firedOnlineMeeting = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "LaunchOnlineMeeting - Unable to launch meeting application with path " + meeting.OnlineMeetingUrl);
                    }
                    break;
                case ConferenceSystemType.GoToMeeting:
                    try
                    {
                        // The URL is launched directly, and the process is monitored under the
                        // name "g2mui".
                        LaunchSessionApplicationAsync(meeting.Id, url, "", "g2mui", false, setMaximized, ApplicationType.Web, false, true, passiveMonitor);
                        firedOnlineMeeting = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "LaunchOnlineMeeting - Unable to launch meeting application with path " + url);
                    }
                    break;


            }
            if (!firedOnlineMeeting)
            {
                // Reached for types with no case above or when a branch threw. It uses the
                // unmodified OnlineMeetingUrl together with the caller's processName and running
                // values.
                LaunchSessionApplicationAsync(meeting.Id, meeting.OnlineMeetingUrl, "", processName, false, setMaximized, ApplicationType.Web, running);
            }
        }

        public async void FirstLaunchWhiteboard()
        {
            // Kills any running whiteboard tree and waits up to 2 seconds for it to exit, then 1
            // second more before starting a new one.
            KillProcessTreeByName("Whiteboard.exe", TimeSpan.FromSeconds(2));
            await Task.Delay(1000);

            // Resolved against the current directory, not the assembly directory.
            var whiteboardFileName = Path.Combine(Environment.CurrentDirectory, "Whiteboard", "Whiteboard.exe");
            // Cleared before Start, so an exit of the new process triggers a restart unless
            // KillSideApplications sets the flag again.
            SideAppKilled = false;
            var whiteboardProcess = Process.Start(whiteboardFileName);
            // If the process has already exited when checked, no Exited handler is attached and
            // nothing restarts it.
            if (!whiteboardProcess.HasExited)
            {
                whiteboardProcess.EnableRaisingEvents = true;
                whiteboardProcess.Exited += (sx, ex) =>
                {
                    if (!SideAppKilled)
                    {
                        Logger.Warn("Whiteboard exited. Restart");
                        // Calls this method again, which repeats the kill, delay and start, so the
                        // whiteboard keeps being restarted until SideAppKilled is set.
                        FirstLaunchWhiteboard();
                    }
                };
            }
        }

        /// <summary>
        /// Always kills any running PeldaLix first and starts it only if its exe exists in the
        /// current directory. The arguments are positional, for example: True "CamModel" "MicModel"
        /// False True.
        /// </summary>
        public void LaunchHdmiCamera(bool hdmiMonitorEnabled, string hdmiVideoModel, string hdmiAudioModel, bool showOnLoad, bool fullscreen)
        {
            KillProcessByName("PeldaLix", 0);
            var cameraFileName = Path.Combine(Environment.CurrentDirectory, "PeldaLix.exe");
            if (File.Exists(cameraFileName))
            {
                var startInfo = $"{hdmiMonitorEnabled} \"{hdmiVideoModel}\" \"{hdmiAudioModel}\" {showOnLoad} {fullscreen}";
                Process.Start(cameraFileName, startInfo);
            }
        }

        public void ToggleHdmiCamera(bool hdmiMonitorEnabled, string hdmiVideoModel, string hdmiAudioModel, bool fullscreen)
        {
            // Starts the camera with showOnLoad true when no PeldaLix process runs; otherwise a
            // toggle message is sent to the running instance.
            if (Process.GetProcessesByName("PeldaLix").FirstOrDefault() == null)
                LaunchHdmiCamera(hdmiMonitorEnabled, hdmiVideoModel, hdmiAudioModel, true, fullscreen);
            else
                Interop.SendMessageToPodCamera("ToggleHdmiCamera");
        }

        public void CloseHdmiCamera()
        {
            Interop.SendMessageToPodCamera("CloseHdmiCamera");
        }

        public void InvokeWindowsTaskSwitcher()
        {
            // Presses three keys in order with flag 0, then sends the same three keys with flag 2,
            // the key-up flag, so the chord is held together and then released.
            Interop.keybd_event(17, 0, 0, 0);
            Interop.keybd_event(18, 0, 0, 0);
            Interop.keybd_event(9, 0, 0, 0);
            Interop.keybd_event(17, 0, 2, 0);
            Interop.keybd_event(18, 0, 2, 0);
            Interop.keybd_event(9, 0, 2, 0);
        }

        public void ExecutePowerShellScript(string filename)
        {
            try
            {
                // Quotes are stripped from the file name so it stays one -File argument.
                var powerShellScriptRunInfo = new ProcessStartInfo("powershell.exe", "-File \"" + StripQuotes(filename) + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                };
                var powerShellScriptRun = Process.Start(powerShellScriptRunInfo);
                // Waits with no timeout, so the calling thread blocks until the script ends.
                powerShellScriptRun.WaitForExit();
                var returnCode = powerShellScriptRun.ExitCode;
                powerShellScriptRun.Close();

                if (returnCode != 0)
                {
                    // A nonzero exit code is thrown and caught just below, so callers only see a
                    // logged warning such as "Finished with error: 1", never an exception.
                    throw new Exception(string.Format("Finished with error: {0}", returnCode));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("ExecutePowerShellScript (" + filename + "): " + ex.Message);
            }
        }

        /// <summary>
        /// The first callback goes to the profile monitor and the second to the session monitor.
        /// </summary>
        public void SetCallbackCleanUp(MonitoredProcessService.CallbackCleanupDelegate userCallback, MonitoredProcessService.CallbackCleanupDelegate sessionCallback)
        {
            MonitoredProfile.CallbackCleanup = userCallback;
            MonitoredSession.CallbackCleanup = sessionCallback;
        }

        public void ToggleVirtualKeyboard(double x, double y)
        {
            // Matches top-level windows with the class OSKMainClass.
            var conditions = new AndCondition(new PropertyCondition(AutomationElement.ClassNameProperty, "OSKMainClass"), new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window));

            ExecuteWindowsApplicationFrame("osk.exe", conditions, x, y);
        }

        public void ToggleVirtualTouchpad(double x, double y, bool moveCenter = false)
        {
            // Any top-level window with the ApplicationFrameWindow class matches, and the first
            // movable one found is moved.
            var conditions = new AndCondition(new PropertyCondition(AutomationElement.ClassNameProperty, "ApplicationFrameWindow"), new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window));

            ExecuteWindowsApplicationFrame("ms-virtualtouchpad:", conditions, x, y, null, moveCenter);
        }

        public void OpenVelvevoTouchpad(double left, double top, double right, double bottom)
        {
            // Any running trackpad is killed first so only one remains; the new one is started
            // through the session monitor with no meeting id.
            KillProcessByName("SMARTTeamWorks-Trackpad");

            var trackpadFileName = Path.Combine(Environment.CurrentDirectory, "SMARTTeamWorks-Trackpad.exe");
            // The bounds are passed as one "left,top,right,bottom" argument, for example
            // "0,0,400,300".
            LaunchSessionApplicationAsync(null, trackpadFileName, $"{left},{top},{right},{bottom}", "", false, false, ApplicationType.Local, false);
        }

        public void OpenVelvevoKeyboard(double left, double top, double right, double bottom)
        {
            KillProcessByName("SMARTTeamWorks-Keyboard");

            var keyboardFileName = Path.Combine(Environment.CurrentDirectory, "SMARTTeamWorks-Keyboard.exe");
            // Unlike the trackpad, the keyboard is started directly and is not tracked by either
            // monitor.
            Process.Start(keyboardFileName, $"{left},{top},{right},{bottom}");
        }

        /// <summary>
        /// Runs on a background task and returns at once. After starting the target, it searches
        /// the desktop's children for matching windows for up to 10 seconds, with no pause between
        /// passes apart from WaitForInputIdle. The first window that is idle and movable is moved
        /// to (x, y), after which the callback runs. If none qualifies in time, the task ends
        /// without calling the callback.
        /// </summary>
        private void ExecuteWindowsApplicationFrame(string execute, AndCondition conditions, double x, double y, Action callbackOnFinish = null, bool moveCenter = false)
        {
            Task.Run(() =>
            {
                try
                {
                    Process.Start(execute);

                    var lastCheck = DateTime.Now;

                    while (DateTime.Now.Subtract(lastCheck).TotalSeconds < 10)
                    {
                        AutomationElementCollection element = AutomationElement.RootElement.FindAll(TreeScope.Children, conditions);
                        foreach (AutomationElement item in element)
                        {
                            try
                            {
                                var win = GetControlPattern(item, WindowPattern.Pattern) as WindowPattern;

                                if (win != null && win.WaitForInputIdle(1000))
                                {
                                    var transformPattern = GetControlPattern(item, TransformPattern.Pattern) as TransformPattern;
                                    if (transformPattern != null)
                                    {
                                        if (transformPattern.Current.CanMove)
                                        {
                                            if (moveCenter)
                                            {
                                                // Turns (x, y) into the window's center: with x =
                                                // 500 and a width of 400, the window moves to x =
                                                // 300.
                                                x -= item.Current.BoundingRectangle.Width / 2;
                                                y -= item.Current.BoundingRectangle.Height / 2;
                                            }

                                            transformPattern.Move(x, y);
                                            callbackOnFinish?.Invoke();
                                            return;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn("ToggleVirtualTouchpad.1: " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("ToggleVirtualTouchpad.2: " + ex.Message);
                }
            });
        }

        private object GetControlPattern(AutomationElement ae, AutomationPattern ap)
        {
            object objPattern;
            // Returns null when the element doesn't support the pattern, which callers test for
            // before use.
            return ae.TryGetCurrentPattern(ap, out objPattern) ? objPattern : null;
        }

        public System.Diagnostics.Process LaunchApplicationElevated(string path, string parameters = "")
        {
            try
            {
                // The "runas" verb with shell execute asks Windows to start the process elevated.
                // Any exception is logged and null is returned.
                return System.Diagnostics.Process.Start(new ProcessStartInfo(path, parameters) { Verb = "runas", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable to launch application with path " + path);
            }
            return null;
        }

        public void SetCursorOnPrimaryScreen()
        {
            var primaryScreen = Screen.PrimaryScreen;
            // Subtracts the working area's left edge from its width and halves the result: Width
            // 1920 and Left 0 give x 960, while Height 1040 and Top 40 give y 500.
            int x = (primaryScreen.WorkingArea.Width - primaryScreen.WorkingArea.Left) / 2;
            int y = (primaryScreen.WorkingArea.Height - primaryScreen.WorkingArea.Top) / 2;
            Cursor.Position = new System.Drawing.Point(x, y);
        }

        public void OpenTaskSwitcherAfterScreenShare()
        {
            // Invokes the action supplied to the constructor, if any.
            _openTaskSwitcherAfterScreenShare?.Invoke();
        }
    }
}
