/*
 * Launches desktop programs, web addresses (in Chrome) and installed Store packages, then tracks
 * the processes and windows each launch produces. Each window goes either to the first conference
 * automation helper that claims it, or gets moved, brought to the front and maximized.
 * LaunchedAppAndMonitor records the running processes and window handles first, so that the launch
 * helpers can return only processes that appeared since. SaveAndSetupLaunchedApp then retries for
 * up to six rounds, collecting windows and adding entries to _monitoredProcesses. Close later asks
 * those processes to close, keeps the ones that accepted in _monitoredProcessesCloseRequest and
 * can kill them after a timeout, reporting progress through CallbackCleanup. The screen
 * definitions and the package cache are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.Core;
using Galvitia.Service.Automation;
using Galvitia.Service.Comparer;
using Galvitia.Service.Data;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using Task = System.Threading.Tasks.Task;
using Windows.Management.Deployment;
using System.ComponentModel;
using Windows.ApplicationModel;
using UIAComWrapper;

namespace Galvitia.Service
{
    using Galvitia.Service.Helper;
    /// <summary>
    /// Instance state covers the launch history, the tracked processes and the close queue; the
    /// package cache and screen layout live in static fields shared across instances.
    /// </summary>
    public class MonitoredProcessService
    {
        /// <summary>
        /// Compared case-insensitively with process names: matching processes are filtered out
        /// before setup in SaveAndSetupLaunchedApp and left out of the kill list built by Close.
        /// </summary>
        private readonly List<string> _whitelistProcesses;
        /// <summary>
        /// When false, KillAllProcessLaunched does nothing, and SaveAndSetupLaunchedApp adds no
        /// entries to _monitoredProcesses.
        /// </summary>
        private readonly bool _cleanUpProcesses;
        /// <summary>
        /// Seconds that the background task in KillAllProcessLaunched waits for close-requested
        /// processes to exit before it kills them; zero or less skips that task entirely.
        /// </summary>
        private readonly int _forcefullyCleanupTimeout;
        private bool _workOnMainWindowHandleBusy;
        /// <summary>
        /// Static, so each constructor call replaces the definitions for all instances;
        /// WorkOnMainWindowHandle passes them on to choose the screen for a window.
        /// </summary>
        private static List<ScreenDefinition> _screenDefinitions;
        /// <summary>
        /// Filled lazily through UniversalApps; once PreloadUniversalApps has run it is non-null,
        /// even after a failure, so loading is never repeated.
        /// </summary>
        private static List<UniversalAppState> _universalApps;

        /// <summary>
        /// These packaging functions return a Win32 error code, where zero means success;
        /// TryLaunchApplicationWindows10 turns non-zero results into a Win32Exception.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int OpenPackageInfoByFullName(
            [MarshalAs(UnmanagedType.LPWStr)]
            string fullName,
            uint reserved,
            out IntPtr packageInfo);

        /// <summary>
        /// bufferLength is in bytes and is in/out: a call with a null buffer reports the size
        /// needed, and a second call fills a buffer of that size.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPackageApplicationIds(
            IntPtr pir,
            ref int bufferLength,
            byte[] buffer,
            out int count);

        /// <summary>
        /// Releases the handle from OpenPackageInfoByFullName; TryLaunchApplicationWindows10 calls
        /// it in a finally block so the handle is freed on every path.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int ClosePackageInfo(
            IntPtr pir);

        [DllImport("shlwapi.dll", BestFitMapping = false, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false, ThrowOnUnmappableChar = true)]
        private static extern Int32 SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, UInt32 cchOutBuf, IntPtr ppvReserved);

        /// <summary>
        /// Flag values passed to ActivateApplication; only NoErrorUI is used here, so activation
        /// failures come back as an HRESULT instead of a dialog.
        /// </summary>
        private enum ActivateOptions
        {
            None = 0x00000000,
            DesignMode = 0x00000001,
            NoErrorUI = 0x00000002,
            NoSplashScreen = 0x00000004,
        }

        /// <summary>
        /// An IUnknown-based COM interface is called through vtable slots in declaration order, so
        /// the three methods must keep this order or calls would reach the wrong native method.
        /// </summary>
        [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IApplicationActivationManager
        {
            /// <summary>
            /// Returns an HRESULT (negative on failure) and writes the id of the activated process
            /// to processId.
            /// </summary>
            int ActivateApplication([In] [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [In] [MarshalAs(UnmanagedType.LPWStr)] string arguments, [In] ActivateOptions options, [Out] out uint processId);
            int ActivateForFile([In] [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [In] IntPtr pShelItemArray, [In] [MarshalAs(UnmanagedType.LPWStr)] string verb, [Out] out uint processId);
            int ActivateForProtocol([In] [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [In] IntPtr pShelItemArray, [In] [MarshalAs(UnmanagedType.LPWStr)] string verb, [Out] out uint processId);
        }

        /// <summary>
        /// COM class for the shell's activation manager; constructing it with new creates the COM
        /// object, and the runtime supplies the extern method bodies.
        /// </summary>
        [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
        private class ApplicationActivationManager : IApplicationActivationManager
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            public extern int ActivateApplication(string appUserModelId, string arguments, ActivateOptions options, out uint processId);
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            public extern int ActivateForFile(string appUserModelId, IntPtr /* IShellItemArray* */ pShellItemArray, string verb, out uint processId);

            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            public extern int ActivateForProtocol(string appUserModelId, IntPtr /* IShellItemArray* */ pShellItemArray, string verb, out uint processId);
        }

        /// <summary>
        /// Entries whose main window accepted a close message. They are killed by
        /// KillAllProcessCloseRequested or by the timeout task, and only
        /// KillAllProcessCloseRequested clears the list.
        /// </summary>
        private readonly List<MonitoredProcessState> _monitoredProcessesCloseRequest = new List<MonitoredProcessState>();
        /// <summary>
        /// Set true when a VC-type app is launched and reset to false at the start of Close.
        /// </summary>
        public static bool KeepAliveVideoConferenceMonitoring { get; set; }
        /// <summary>
        /// Entries recorded by SaveAndSetupLaunchedApp. An entry is added only if no existing entry
        /// shares one of its window handles, and the list is cleared by KillAllProcessLaunched.
        /// </summary>
        private readonly List<MonitoredProcessState> _monitoredProcesses = new List<MonitoredProcessState>();
        /// <summary>
        /// Time and path of each launch attempt that passed the duplicate check; both launch
        /// helpers skip a path seen here within the last 10 seconds.
        /// </summary>
        private readonly List<Tuple<DateTime, string>> _lastLaunchedApps = new List<Tuple<DateTime, string>>();
        /// <summary>
        /// running is true when a timed cleanup starts, null for a progress tick and false when
        /// cleanup ends; timeout is the total or remaining seconds, or null.
        /// </summary>
        public delegate void CallbackCleanupDelegate(bool? running, int? timeout);
        public CallbackCleanupDelegate CallbackCleanup;

        /// <summary>
        /// The whitelist list is stored by reference, not copied, so later changes by the caller
        /// affect filtering.
        /// </summary>
        public MonitoredProcessService(List<string> whitelistProcess, bool cleanUpProcesses, int forcefullyCleanupTimeout, List<ScreenDefinition> screenDefinitions)
        {
            _whitelistProcesses = whitelistProcess;
            _cleanUpProcesses = cleanUpProcesses;
            _forcefullyCleanupTimeout = forcefullyCleanupTimeout;
            _screenDefinitions = screenDefinitions;
        }

        /// <summary>
        /// Lowercased process names whose windows GetMainWindowHandle looks up by enumeration when
        /// the process reports no main window.
        /// </summary>
        private string[] modernAppList = new[] {"calculator", "calculatorapp"};

        /// <summary>
        /// The first read triggers PreloadUniversalApps. Afterwards the field is never null,
        /// because a failed load still leaves an empty or partly filled list.
        /// </summary>
        private static List<UniversalAppState> UniversalApps
        {
            get
            {
                if (_universalApps == null)
                    PreloadUniversalApps();

                return _universalApps;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers see and can change the same entries this
        /// service kills.
        /// </summary>
        public List<MonitoredProcessState> ProcessesCloseRequest { get { return _monitoredProcessesCloseRequest; } }

        /// <summary>
        /// Builds the cache of installed packages, with each package's executable and declared
        /// protocol names, which FindMainWindowsHandles matches against launch paths.
        /// </summary>
        private static void PreloadUniversalApps()
        {
            try
            {
                // An empty user id asks PackageManager for the current user's packages. A package
                // whose InstalledLocation throws maps to null and is filtered out.
                var packagesWindows8OrLater = new PackageManager().FindPackagesForUser(string.Empty).Select(p =>
                {
                    try
                    {
                        return new UniversalAppState
                        {
                            Path = p.InstalledLocation.Path,
                            ManifestFile = Path.Combine(p.InstalledLocation.Path, "AppxManifest.xml"),
                            LaunchUris = new List<string>(),
                            ExecutableFile = string.Empty,
                        };
                    }
                    catch
                    {
                        return null;
                    }
                }).Where(u => u != null);

                // The list is assigned before any manifest is parsed, so an exception part-way
                // leaves earlier apps complete and later ones with empty executables and URIs.
                _universalApps = packagesWindows8OrLater.ToList();
                foreach (var app in _universalApps)
                {
                    var doc = new System.Xml.XmlDocument();
                    doc.Load(app.ManifestFile);
                    // Only the first Application element is read; if any element or attribute in
                    // the chain is missing, ExecutableFile becomes null.
                    app.ExecutableFile = doc["Package"]?["Applications"]?["Application"]?.Attributes["Executable"]?.Value;
                    var exensions = doc["Package"]?["Applications"]?["Application"]?["Extensions"];
                    if (exensions != null)
                    {
                        foreach (var ext in exensions.ChildNodes)
                        {
                            // Each extension child is checked for a uap:Protocol element. A
                            // missing Name attribute throws, and the outer catch then stops the
                            // loop for the remaining apps.
                            var prot = ((System.Xml.XmlNode)ext)["uap:Protocol"];
                            if (prot != null)
                            {
                                app.LaunchUris.Add(prot.Attributes["Name"].Value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error on PreloadUniversalApps: " + ex.Message);

                // Guarantees UniversalApps never returns null, even when PackageManager itself
                // fails.
                if (_universalApps == null)
                {
                    _universalApps = new List<UniversalAppState>();
                }
            }
        }

        /// <summary>
        /// Walks every top-level window and keeps those owned by the given process id; the array
        /// holds at most 256 handles, and the result is trimmed to the number found.
        /// </summary>
        private IntPtr[] GetUapProcessWindows(int process)
        {
            var hwnds = new IntPtr[256];
            var count = 0;
            var current = IntPtr.Zero;
            do
            {
                // Passing the previous handle as the child-after argument continues the walk from
                // there; a zero return marks the end of the list and ends the loop.
                current = Interop.FindWindowEx(IntPtr.Zero, current, null, null);
                Interop.GetWindowThreadProcessId(current, out int pid);
                if (pid == process)
                    hwnds[count++] = current;
            } while (current != IntPtr.Zero);

            Array.Resize(ref hwnds, count);
            return hwnds;
        }

        /// <summary>
        /// Posts a close message to each visible window of the airserver process without waiting
        /// for it to be handled; the using block disposes the wrapper afterwards.
        /// </summary>
        private void CloseAllAirServerWindows()
        {
                using (var procMonitorWrapper = new ProcessMonitorWrapperEx("airserver", automationRequired: false))
                {
                    procMonitorWrapper.EnumVisibleWindows((windowElement, hWnd) =>
                    {
                        Interop.PostMessage(hWnd, (uint)WindowsMessageEnum.CLOSE, IntPtr.Zero, IntPtr.Zero);
                        return;
                    });
                }
        }

        /// <summary>
        /// Forced sweep of the close queue: it kills each process that is still running, and if
        /// killing or checking throws, it kills every process with the entry's name instead.
        /// </summary>
        public void KillAllProcessCloseRequested()
        {
            foreach (var monitoredProcessState in _monitoredProcessesCloseRequest)
            {
                foreach (var process in monitoredProcessState.Processes)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"KillAllProcessCloseRequested({monitoredProcessState.Path}): {ex.Message}");
                        KillByProcessName(monitoredProcessState.ProcessName);
                    }
                }
            }

            // The temp and cache folders are cleaned only when the queue had entries, and this
            // check must come before the Clear below.
            if(_monitoredProcessesCloseRequest.Any())
            {
                CleanTemporaryFolder();
            }

            _monitoredProcessesCloseRequest.Clear();
            // Tells listeners the cleanup is over, even when the queue was already empty.
            CallbackCleanup?.Invoke(false, null);
        }

        /// <summary>
        /// The order matters: conference handling first removes conference entries from the kill
        /// list, then the remaining launched processes are closed, and AirServer windows are closed
        /// no matter which flags are set.
        /// </summary>
        public void Close(bool closeMonitoredProcesses, bool closeVideoConferences, ConferenceSystemType? ignoreConferenceSystem = null)
        {
            KeepAliveVideoConferenceMonitoring = false;

            // Case-insensitive whitelist filter. An entry whose ProcessName is null never matches,
            // so it stays in the list to be closed.
            var toKill = _monitoredProcesses.Where(p => !_whitelistProcesses.Any(w => w.ToLower() == p?.ProcessName?.ToLower())).ToList();

            if (closeVideoConferences)
            {
                // Works on toKill in place; entries it removes are not killed by
                // KillAllProcessLaunched below.
                CloseVideoConferences(toKill, ignoreConferenceSystem);
            }

            if (closeMonitoredProcesses)
            {
                KillAllProcessLaunched(toKill);
            }

            CloseAllAirServerWindows();
        }

        /// <summary>
        /// For each tracked process that is still running, it first asks the process to close its
        /// main window. A process that accepts is queued, one that has no window to close is killed
        /// at once, and any failure falls back to killing by name.
        /// </summary>
        private void KillAllProcessLaunched(List<MonitoredProcessState> toKill)
        {
            if (_cleanUpProcesses)
            {
                foreach (var monitoredProcessState in toKill)
                {
                    // An entry without process objects, for example one recorded only through name
                    // matching, can only be ended by name.
                    if (monitoredProcessState.Processes.Any())
                    {
                        foreach (var process in monitoredProcessState.Processes)
                        {
                            try
                            {
                                if (!process.HasExited)
                                {
                                    if (process.CloseMainWindow())
                                    {
                                        // An entry with several processes that accept can be
                                        // queued more than once.
                                        _monitoredProcessesCloseRequest.Add(monitoredProcessState);
                                    }
                                    else
                                    {
                                        process.Kill();
                                    }
                                }
                                else
                                {
                                    // The recorded process has exited, but others with the same
                                    // name may still run, so they are killed by name.
                                    KillByProcessName(monitoredProcessState.ProcessName);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn($"Error on KillAllProcessLaunched({monitoredProcessState.Path}): {ex.Message}");
                                KillByProcessName(monitoredProcessState.ProcessName);
                            }
                        }
                    }
                    else
                    {
                        KillByProcessName(monitoredProcessState.ProcessName);
                    }
                }
     
                // Cleared whatever the outcome; from here on, only the close queue keeps track of
                // the processes.
                _monitoredProcesses.Clear();

                // The timed wait only starts when there was something to close and a positive
                // timeout is configured.
                if (toKill.Any() && _forcefullyCleanupTimeout > 0)
                {
                    CallbackCleanup?.Invoke(true, _forcefullyCleanupTimeout);

                    // Polls every 500 ms and reports the whole seconds left. For example, with a
                    // 10 second timeout it reports 10, then about 9 after 0.5 s, and so on until
                    // more than 10 seconds have passed.
                    Task.Run(() =>
                    {
                        var start = DateTime.Now;
                        while (DateTime.Now.Subtract(start).TotalSeconds <= _forcefullyCleanupTimeout)
                        {
                            // The cast truncates, so 9.7 seconds left is reported as 9.
                            var remaining = _forcefullyCleanupTimeout - DateTime.Now.Subtract(start).TotalSeconds;
                            CallbackCleanup?.Invoke(null, (int)remaining);
                            Thread.Sleep(500);
                            // Ends early once every queued entry reports AllExited; an empty queue
                            // passes this check after the first sleep.
                            if (_monitoredProcessesCloseRequest.All(m => m.AllExited))
                            {
                                CallbackCleanup?.Invoke(false, null);
                                return;
                            }
                        }

                        // The timeout has expired, so anything still running is killed; unlike
                        // KillAllProcessCloseRequested, this loop leaves the queue uncleared.
                        foreach (var monitoredProcessState in _monitoredProcessesCloseRequest)
                        {
                            foreach (var process in monitoredProcessState.Processes)
                            {
                                try
                                {
                                    if (!process.HasExited)
                                    {
                                        process.Kill();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Warn($"Error on KillAllProcessLaunched.Task({monitoredProcessState.Path}): {ex.Message}");
                                    KillByProcessName(monitoredProcessState.ProcessName);
                                }
                            }
                        }

                        CallbackCleanup?.Invoke(false, null);
                    });
                }

                // Runs synchronously, right after the task is started. With nothing queued, the
                // cleanup ends here with the folder cleanup, and the task may also send its own
                // false.
                if (!_monitoredProcessesCloseRequest.Any())
                {
                    CallbackCleanup?.Invoke(false, null);

                    CleanTemporaryFolder();
                }
            }
        }

        /// <summary>
        /// GetProcessesByName expects the name without .exe. A Kill failure is logged, and the loop
        /// continues with the next process.
        /// </summary>
        public void KillByProcessName(string processName)
        {
            Logger.Debug("KillByProcessName: " + processName);
            var procc = Process.GetProcessesByName(processName).ToList();
            // When nothing is named calc, it tries Calculator and then CalculatorApp, stopping at
            // the first name that matches any process.
            if (processName == "calc")
            {
                if (!procc.Any())
                {
                    procc = Process.GetProcessesByName("Calculator").ToList();
                    if (!procc.Any())
                    {
                        procc = Process.GetProcessesByName("CalculatorApp").ToList();
                    }
                }
            }

            foreach (var p in procc)
            {
                try
                {
                    p.Kill();
                }
                catch (Exception ex)
                {
                    Logger.Debug("Error on KillByProcessName (" + p.ProcessName + "): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// For each conference system it removes that system's processes from toKill by a lowercase
        /// substring of the process name, then asks the helper to close its windows unless that
        /// system is the ignored one. The removal happens even for the ignored system, so its
        /// processes are also spared from killing.
        /// </summary>
        private void CloseVideoConferences(List<MonitoredProcessState> toKill, ConferenceSystemType? ignoreConferenceSystem = null)
        {
            var sw = new Stopwatch();
            sw.Start();

            // A null ProcessName counts as no match, so that entry stays in the list.
            toKill.RemoveAll(p => p.ProcessName?.ToLower().Contains("teams")??false);
            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.Teams)
            {
                TeamsAutomation.Default.CloseWindows();
            }

            sw.Stop();
            Logger.Debug($"CheckCloseTeamsWindow time to process: {sw.ElapsedMilliseconds}");
            sw.Restart();

            toKill.RemoveAll(p => p.ProcessName?.ToLower().Contains("zoom")??false);
            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.Zoom)
            {
                ZoomAutomation.Default.CloseWindows();
            }

            sw.Stop();
            Logger.Debug($"CheckCloseZoomWindow time to process: {sw.ElapsedMilliseconds}");
            sw.Restart();

            toKill.RemoveAll(p => p.ProcessName?.ToLower().Contains("atmgr")??false);
            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.Webex)
            {
                WebexAutomation.Default.CloseWindows();
            }

            sw.Stop();
            Logger.Debug($"CheckCloseWebexWindow time to process: {sw.ElapsedMilliseconds}");
            sw.Restart();

            // Google Meet and the systems after GoToMeeting remove nothing from toKill; for them,
            // only the helper's window closing applies.
            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.Google)
            {
                GoogleMeetAutomation.Default.CloseWindows();
            }

            sw.Stop();
            Logger.Debug($"CheckCloseMeetWindow time to process: {sw.ElapsedMilliseconds}");
            sw.Restart();

            toKill.RemoveAll(p => p.ProcessName?.ToLower().Contains("g2mui") ?? false);
            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.GoToMeeting)
            {
                GoToMeetingAutomation.Default.CloseWindows();
            }

            sw.Stop();
            Logger.Debug($"CheckCloseGoToMeetingWindow time to process: {sw.ElapsedMilliseconds}");
            sw.Restart();

            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.Dialpad)
            {
                DialpadAutomation.Default.CloseWindows();
            }

            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.RingCentral)
            {
                RingCentralAutomation.Default.CloseWindows();
            }

            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.Chime)
            {
                AmazonChimeAutomation.Default.CloseWindows();
            }

            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.Skype)
            {
                SkypeAutomation.Default.CloseWindows();
            }

            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.Zoho)
            {
                ZohoAutomation.Default.CloseWindows();
            }

            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.Whereby)
            {
                WherebyAutomation.Default.CloseWindows();
            }

            if (ignoreConferenceSystem == null || ignoreConferenceSystem != ConferenceSystemType.TrueConf)
            {
                TrueConfAutomation.Default.CloseWindows();
            }


            // This timing covers all the helpers from Dialpad through TrueConf together, under the
            // same label used for Meet.
            sw.Stop();
            Logger.Debug($"CheckCloseMeetWindow time to process: {sw.ElapsedMilliseconds}");
        }

        /// <summary>
        /// async void: the caller gets no task, and every failure ends in the catch below. For
        /// Store apps, path is the package name, resolved to its full name before launching.
        /// </summary>
        public async void LaunchedAppAndMonitor(string meetingId, string path, string parameters, string processName,
            bool setForeground = false, bool setMaximized = false,
            ApplicationType appType = ApplicationType.BROWSER, bool running = false, bool useShellExecute = true, bool passiveMonitor = false, bool ignoreDuplicate = false, AppType appTypeW = AppType.Win32)
        {
            try
            {
                if (meetingId != null)
                {
                    // Fire-and-forget statistics message; it runs in parallel with the launch, and
                    // its failures are logged without affecting the launch.
                    Task.Run(async () =>
                    {
                        try
                        {
                            var appName = processName;
                            if (string.IsNullOrEmpty(processName))
                            {
                                try
                                {
                                    if (Uri.IsWellFormedUriString(path, UriKind.Absolute))
                                    {
                                        Uri uriResult = new Uri(path);
                                        appName = uriResult.Host;
                                    }
                                    else
                                    {
                                        appName = Path.GetFileNameWithoutExtension(path);
                                    }
                                }
                                catch
                                {
                                    appName = path;
                                }
                            }

                            await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage("StatsAppStarted", new
                            {
                                MeetingId = meetingId,
                                Date = DateTimeOffset.Now,
                                Name = appName,
                                AppType = (int)appType
                            }), CancellationToken.None);
                        }
                        catch (Exception exc)
                        {
                            Logger.Error(exc, "LaunchedAppAndMonitor.Task");
                        }
                    });
                }

                if (appType == ApplicationType.VC)
                {
                    KeepAliveVideoConferenceMonitoring = true;
                }

                // Records the process list and existing window handles before launching, so new
                // processes are found by difference and windows that already existed are skipped
                // during setup.
                var previousProcs = Process.GetProcesses().ToList();
                var workedHandles = previousProcs.Select(p => GetMainWindowHandle(p)).Where(hanlde => hanlde != IntPtr.Zero).ToList();

                List<Process> procs = null;
                if(appTypeW == AppType.Win32)
                    procs = TryLaunchApplication(previousProcs, ref processName, path, parameters, running, appType, useShellExecute, ignoreDuplicate);
                else
                {
                    // A package name that does not match any installed package ends the call with
                    // nothing launched or tracked.
                    var package = await GetPackageFromIdAsync(path);
                    if (package != null)
                        procs = TryLaunchApplicationWindows10(previousProcs, package.Id.FullName, parameters, running, appType, useShellExecute, ignoreDuplicate);
                    else
                        return;
                }
                // Setup starts with the retry count at zero and the handles recorded before the
                // launch counted as already handled.
                if (procs != null)
                    SaveAndSetupLaunchedApp(procs, path, parameters, processName, appType, setForeground, setMaximized, 0, workedHandles, passiveMonitor);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "LaunchedAppAndMonitor");
            }
        }

        /// <summary>
        /// Starts the program, unless running is true, and returns the processes that appeared
        /// since previousProcs. It returns an empty list when the launch is suppressed as a
        /// duplicate or fails.
        /// </summary>
        private List<Process> TryLaunchApplication(List<Process> previousProcs, ref string processName, string path,
            string parameters = "", bool running = false, ApplicationType appType = ApplicationType.BROWSER,
            bool useShellExecute = true, bool ignoreDuplicate = false)
        {
            try
            {
                if (!ignoreDuplicate)
                {
                    // The same path within the last 10 seconds counts as a duplicate, unless the
                    // path is chrome.exe or the parameters contain a Meet address.
                    var trackDuplication = _lastLaunchedApps.Any(la =>
                        DateTime.Now.Subtract(la.Item1).TotalSeconds < 10 && la.Item2 == path);
                    if (trackDuplication && path != "chrome.exe" && !parameters.Contains("meet.google.com"))
                        return new List<Process>();
                }

                // The history stores the caller's original path, before any of the rewriting
                // below.
                _lastLaunchedApps.Add(new Tuple<DateTime, string>(DateTime.Now, path));

                // With running true, no launch happens; the method only returns processes that
                // appeared since the snapshot.
                if (!running)
                {
                    // Splits inline arguments off the path: "C:\\App\\tool.exe --a x" with
                    // parameters "-y" becomes path "C:\\App\\tool.exe" and parameters "--a x -y".
                    if (path.Trim().Contains(".exe "))
                    {
                        var pathExeSplit = path.Split(new[] { ".exe " }, StringSplitOptions.None);
                        path = pathExeSplit[0]?.Trim() + ".exe";
                        parameters = (pathExeSplit[1]?.Trim() + " " + parameters).Trim();
                    }

                    if (path.StartsWith("http://") || path.StartsWith("https://"))
                    {
                        parameters = path + " " + (appType == ApplicationType.VC ? "" : "--incognito --new-window") + " " + parameters;
                        parameters = parameters.Trim();
                        path = "chrome.exe";
                    }

                    if (path.StartsWith("%appdata%\\", StringComparison.OrdinalIgnoreCase))
                    {
                        // "%appdata%\\" is 10 characters long, so "%appdata%\\Tool\\tool.exe"
                        // becomes "Tool\\tool.exe" under the roaming AppData folder.
                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), path.Substring(10));
                    }

                    if(string.Equals(path?.Trim(), "chrome.exe") ||
                        string.Equals(path?.Trim(), "chrome"))
                    {
                        // Forces the shell to resolve the bare Chrome name, whatever the caller
                        // asked for.
                        useShellExecute = true;
                    }
                        

                    if (useShellExecute)
                    {
                        // If the started process is still running, it is returned directly;
                        // otherwise control falls through to the process-list difference.
                        var proc = Process.Start(new ProcessStartInfo(path, parameters) { UseShellExecute = true });
                        if (proc != null && !proc.HasExited)
                            return new List<Process> { proc };
                    }
                    else
                    {
                        // This branch expands environment variables, also launches through the
                        // shell, and disposes the Process object at once, so it relies on the
                        // difference below.
                        using (Process.Start(new ProcessStartInfo
                        {
                            FileName = Environment.ExpandEnvironmentVariables(path),
                            Arguments = Environment.ExpandEnvironmentVariables(parameters?.Trim() ?? string.Empty),
                            UseShellExecute = true
                        }))
                        {
                        }
                    }
                }

                // Processes not found in the earlier snapshot, as judged by ProcessComparer; this
                // can include processes that another source started in the meantime.
                return Process.GetProcesses().ToList().Except(previousProcs, new ProcessComparer()).ToList();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable to launch application with path " + path);
            }

            return new List<Process>();
        }

        /// <summary>
        /// path holds the package full name here. The duplicate check has no exceptions, and a
        /// failure at any step is logged and yields an empty list.
        /// </summary>
        private List<Process> TryLaunchApplicationWindows10(List<Process> previousProcs, string path, string parameters = "", bool running = false, ApplicationType appType = ApplicationType.BROWSER, bool useShellExecute = true, bool ignoreDuplicate = false)
        {
            try
            {
                if (!ignoreDuplicate)
                {
                    var trackDuplication = _lastLaunchedApps.Any(la => DateTime.Now.Subtract(la.Item1).TotalSeconds < 10 && la.Item2 == path);
                    if (trackDuplication)
                        return new List<Process>();
                }

                _lastLaunchedApps.Add(new Tuple<DateTime, string>(DateTime.Now, path));

                if (!running)
                {
                    IntPtr pir = IntPtr.Zero;
                    uint aumidProcId = 0;
                    try
                    {
                        // Retrieve a handle to the package's PackageInfo structure from its full name
                        int result = OpenPackageInfoByFullName(path, 0, out pir);
                        if (result != 0)
                        {
                            throw new Win32Exception(result);
                        }
                        // Retrieve the buffer length required to store the package's full AUMID in UTF-16 format
                        int AUMIDLen = 0;
                        int appCount;
                        // This sizing call's return value is ignored; only the required byte count
                        // in AUMIDLen matters.
                        GetPackageApplicationIds(pir, ref AUMIDLen, null, out appCount);

                        // Retrieve the full AUMID
                        byte[] AUMIDBuf = new byte[AUMIDLen];
                        result = GetPackageApplicationIds(pir, ref AUMIDLen, AUMIDBuf, out appCount);
                        if (result != 0)
                        {
                            throw new Win32Exception(result);
                        }

                        // Isolate the first AUMID from the output
                        string AUMID = System.Text.Encoding.Unicode.GetString(AUMIDBuf, IntPtr.Size * appCount, AUMIDLen - IntPtr.Size * appCount);

                        // Activate the app
                        IApplicationActivationManager appAct = new ApplicationActivationManager();
                        int val = appAct.ActivateApplication(AUMID,
                            string.Empty,
                            ActivateOptions.NoErrorUI, out aumidProcId);
                        // A negative HRESULT becomes an exception, which the outer catch logs.
                        if (val < 0)
                        {
                            Marshal.ThrowExceptionForHR(val);
                        }
                    }
                    finally
                    {
                        if (pir != IntPtr.Zero)
                            ClosePackageInfo(pir);
                    }
                }

                return Process.GetProcesses().ToList().Except(previousProcs, new ProcessComparer()).ToList();
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Unable to launch application with path " + path);
            }

            return new List<Process>();
        }

        /// <summary>
        /// Runs on the thread pool and scans the current user's packages by SID. The match is on
        /// Id.Name, case-insensitive, and the result is the first match or null.
        /// </summary>
        public Task<Package> GetPackageFromIdAsync(string id)
        {
            return Task.Run(() =>
            {
                var userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
                var allUserPackages = new PackageManager().FindPackagesForUser(userSid);

                foreach (var package in allUserPackages)
                {
                    if (string.Equals(package.Id.Name, id, StringComparison.OrdinalIgnoreCase))
                        return package;
                }

                return null;
            });
        }

        /// <summary>
        /// Retry loop done by direct recursion. Each round filters dead and whitelisted processes,
        /// gathers window handles and hands new ones to WorkOnMainWindowHandle. With handles found,
        /// it keeps polling for more windows; without them, it gives up after the sixth retry.
        /// </summary>
        [Obsolete("This method must be refactored (IMPORTANT)")]
        private async void SaveAndSetupLaunchedApp(List<Process> launchedProcesses, string path, string parameters, string processName, ApplicationType appType = ApplicationType.BROWSER, bool setForeground = false, bool setMaximized = false, int tries = 0, List<IntPtr> workedHandles = null, bool passiveMonitor = false)
        {
            try
            {
                launchedProcesses = launchedProcesses.Where(lp =>
                {
                    try
                    {
                        // A process that throws while being checked, for example because it has
                        // already gone, is dropped.
                        return !lp.HasExited && !_whitelistProcesses.Any(wp => wp.ToLower() == lp.ProcessName.ToLower());
                    }
                    catch
                    {
                        return false;
                    }

                }).ToList();

                // A whitelisted target name stops setup before any window is touched or recorded.
                if (_whitelistProcesses.Any(wp => wp.ToLower() == processName?.ToLower()))
                    return;

                var mainWindowHandles = new List<IntPtr>();
                var processes = new List<Process>();

                // The name comes back filled from the first live launched process when the caller
                // gave none, and later rounds reuse it.
                processName = RefreshLaunchedProcess(launchedProcesses, processName, mainWindowHandles, processes);

                // processes gains the package's process only in the packaged-app path; the
                // name-based search rebinds its own parameter, so this list does not grow there.
                FindMainWindowsHandles(path, processName, mainWindowHandles, processes);

                if (mainWindowHandles.Any())
                {
                    if (workedHandles == null)
                        workedHandles = new List<IntPtr>();

                    // The lock guards the shared handle list, because WorkOnMainWindowHandle may
                    // remove a handle from another thread when its setup fails.
                    foreach (var wndHandle in mainWindowHandles)
                    {
                        lock (workedHandles)
                        {
                            if (workedHandles.Any(t => t == wndHandle))
                                continue;
                            workedHandles.Add(wndHandle);
                        }
                        // Not awaited: setup for each window runs while this loop continues.
                        WorkOnMainWindowHandle(path, parameters, appType, setForeground, setMaximized, workedHandles, wndHandle, passiveMonitor);
                    }

                    tries++;
                    // The wait grows with each round: 500 ms, 1000 ms and so on up to 3000 ms,
                    // about 10.5 seconds in total over six rounds.
                    if (tries <= 6)
                    {
                        // An entry is recorded only when cleanup is enabled and no existing entry
                        // already holds one of these windows.
                        if (!_monitoredProcesses.Any(mp => mp.MainWindowHandle.Any(m => mainWindowHandles.Contains(m))) && _cleanUpProcesses)
                        {
                            _monitoredProcesses.Add(new MonitoredProcessState
                            {
                                Path = path,
                                ProcessName = (string.IsNullOrWhiteSpace(processName) ? processes.FirstOrDefault()?.ProcessName : processName),
                                Processes = processes,
                                MainWindowHandle = mainWindowHandles
                            });
                        }

                        // The sleep blocks the current thread, and the recursive call runs
                        // synchronously on it.
                        Thread.Sleep(tries * 500);
                        SaveAndSetupLaunchedApp(launchedProcesses, path, parameters, processName, appType,
                            setForeground, setMaximized, tries, workedHandles, passiveMonitor);
                    }
                }
                else
                {
                    // GoToMeeting launches that show no window yet are handed to its helper
                    // directly instead of being retried.
                    if (GoToMeetingAutomation.Default.CanHandle(path, parameters))
                    {
                        await Task.Run(() => GoToMeetingAutomation.Default.HandleWindows(15, false, false, passiveMonitor)).ConfigureAwait(false);
                    }
                    else 
                    {
                        tries++;
                        // The seventh attempt throws, and the catch below only logs it.
                        if (tries > 6)
                            throw new Exception("6 retries reached.");

                        Thread.Sleep(tries * 500);
                        SaveAndSetupLaunchedApp(launchedProcesses, path, parameters, processName, appType,
                            setForeground, setMaximized, tries, workedHandles, passiveMonitor);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("SaveAndSetupLaunchedApp: " + processName + ", err: " + ex.Message);
            }
        }

        /// <summary>
        /// Refresh drops cached process data so MainWindowHandle is read again. Each live process
        /// is added once by Id, and its handle is added only when non-zero.
        /// </summary>
        private string RefreshLaunchedProcess(List<Process> launchedProcesses, string processName, List<IntPtr> mainWindowHandles, List<Process> processes)
        {
            foreach (var item in launchedProcesses)
            {
                item.Refresh();
                try
                {
                    if (!item.HasExited)
                    {
                        if (!processes.Any(p => p.Id == item.Id))
                            processes.Add(item);

                        if (string.IsNullOrWhiteSpace(processName))
                            processName = item.ProcessName;

                        if (item.MainWindowHandle != IntPtr.Zero)
                            mainWindowHandles.Add(item.MainWindowHandle);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug("SaveAndSetupLaunchedApp, item.refresh ERROR: " + ex.Message);
                }
            }

            return processName;
        }

        /// <summary>
        /// Looks for windows first as a packaged app whose protocol matches the path, and otherwise
        /// by process-name substring. It appends to mainWindowHandle.
        /// </summary>
        private void FindMainWindowsHandles(string path, string processName, List<IntPtr> mainWindowHandle, List<Process> processes)
        {
            var uapUri = new System.Text.RegularExpressions.Regex("[\\~#%&*{}/:<>?|\"]").Replace(path, "");
            var uap = UniversalApps.FirstOrDefault(u => u.LaunchUris.Contains(uapUri));
            if (uap != null)
            {
                // Compares process names case-sensitively with the executable name without its
                // extension; a null executable gives no match.
                var uapProc = Process.GetProcesses().FirstOrDefault(p => p.ProcessName == Path.GetFileNameWithoutExtension(uap.ExecutableFile));
                if (uapProc != null)
                {
                    // A packaged process with no main window gets every top-level window it owns.
                    if (uapProc.MainWindowHandle == IntPtr.Zero)
                    {
                        var hwnds = GetUapProcessWindows(uapProc.Id);
                        mainWindowHandle.AddRange(hwnds);
                        processes.Add(uapProc);
                    }

                    else
                    {
                        mainWindowHandle.Add(uapProc.MainWindowHandle);
                    }
                }
            }

            if (uap == null)
            {
                if (string.IsNullOrWhiteSpace(processName))
                {
                    // A name is derived only from an .exe path or a dotless path of 4 or more
                    // characters: "C:\\x\\tool.exe" gives "tool", "notepad" gives "notepad", and
                    // "site.com" gives nothing.
                    if (Path.GetExtension(path).ToLower() == ".exe" || (!path.Contains(".") && path.Length >= 4))
                        processName = Path.GetFileNameWithoutExtension(path);
                }

                if (!string.IsNullOrWhiteSpace(processName))
                {
                    // Case-insensitive substring match, so "tool" also matches "toolhelper".
                    // Processes whose properties throw are skipped through the null filter.
                    processes = Process.GetProcesses()
                        .Select(p =>
                        {
                            try
                            {
                                return new { p, handle = p.MainWindowHandle, procName = p.ProcessName };
                            }
                            catch
                            {
                                return null;
                            }
                        })
                        .Where(p => p != null)
                        .Where(p => p.procName.ToLower().Contains(processName.ToLower()))
                        .Select(p => p.p)
                        .ToList();

                    if (processes.Count > 0)
                    {
                        // Only processes with a non-zero window from GetMainWindowHandle add a
                        // handle.
                        var handles =
                            from p in processes
                            let wndHandle = GetMainWindowHandle(p)
                            where wndHandle != IntPtr.Zero
                            select wndHandle;

                        mainWindowHandle.AddRange(handles);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the process's main window handle, or for names in modernAppList, a window found
        /// by enumerating all windows including child windows. The result is zero for a null
        /// process or when nothing is found.
        /// </summary>
        private IntPtr GetMainWindowHandle(Process process)
        {
            if (process != null)
            {
                //for some reason MainWindowHandle returns IntPtr.Zero for modern app windows
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    return process.MainWindowHandle;
                }

                if (modernAppList.Contains(process.ProcessName.ToLower()))
                {
                    var hwnd = IntPtr.Zero;
                    // The callback matches windows whose executable path contains "<name>.exe",
                    // ignoring case, stores that handle and returns true for it.
                    WindowsHelper.EnumerateWindows(includeChildWindows: true, func: windowData =>
                    {
                        var result = false;

                        if (windowData.ExecutablePath.Contains(process.ProcessName + ".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            hwnd = windowData.Handle;
                            result = true;
                        }

                        return result;
                    });

                    return hwnd;
                }

            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// The first helper whose CanHandle accepts the path and parameters takes the window, so
        /// the order of the checks decides which one wins. Windows no helper claims are placed by
        /// app type instead.
        /// </summary>
        private async void WorkOnMainWindowHandle(string path, string parameters, ApplicationType appType, bool setForeground, bool setMaximized, List<IntPtr> workedHandles, IntPtr wndHandle, bool passiveMonitor)
        {
            // Guarantees that every CanHandle call receives a non-null string.
            if (string.IsNullOrEmpty(parameters))
                parameters = string.Empty;

            try
            {
                if (TeamsAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => TeamsAutomation.Default.HandleWindows(15, false, true, passiveMonitor)).ConfigureAwait(false);
                }
                else if (ZoomAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => ZoomAutomation.Default.HandleWindows(5, false, true, passiveMonitor)).ConfigureAwait(false);
                }
                else if (WebexAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => WebexAutomation.Default.HandleWindows(15, false, false, passiveMonitor)).ConfigureAwait(false);
                }
                else if (GoogleMeetAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => GoogleMeetAutomation.Default.HandleWindows(15, false, false, passiveMonitor)).ConfigureAwait(false);
                }
                else if (DialpadAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => DialpadAutomation.Default.HandleWindows(15, false, false, passiveMonitor)).ConfigureAwait(false);
                }
                else if (RingCentralAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => RingCentralAutomation.Default.HandleWindows(15, false, false, passiveMonitor)).ConfigureAwait(false);
                }
                else if (AmazonChimeAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => AmazonChimeAutomation.Default.HandleWindows(15, false, false, passiveMonitor)).ConfigureAwait(false);
                }
                else if (SkypeAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => SkypeAutomation.Default.HandleWindows(15, false, false, passiveMonitor)).ConfigureAwait(false);
                }
                else if (ZohoAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => ZohoAutomation.Default.HandleWindows(15, false, false, passiveMonitor)).ConfigureAwait(false);
                }
                else if (WherebyAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => WherebyAutomation.Default.HandleWindows(15, false, false, passiveMonitor)).ConfigureAwait(false);
                }
                else if (TrueConfAutomation.Default.CanHandle(path, parameters))
                {
                    await Task.Run(() => TrueConfAutomation.Default.HandleWindows(15, false, false, passiveMonitor)).ConfigureAwait(false);
                }
                else
                {
                    // The window is restored before the move and maximized afterwards, so it ends
                    // up maximized on the screen chosen for its app type.
                    if (setMaximized)
                        Interop.ShowWindow(wndHandle, ShowWindowCommands.Restore);

                    WindowsHelper.MoveWindowToScreenByAppType(wndHandle, _screenDefinitions, appType);

                    if (setForeground)
                        Interop.SetForegroundWindow(wndHandle);

                    if (setMaximized)
                        Interop.ShowWindow(wndHandle, ShowWindowCommands.Maximize);
                }

                // A handle is marked before its setup starts and unmarked again if the setup
                // fails, so a failed setup is tried again on a later retry.
            }
            catch (Exception ex)
            {
                // The same lock as in SaveAndSetupLaunchedApp, because that loop may be adding
                // handles at the same moment.
                lock (workedHandles)
                {
                    workedHandles.Remove(wndHandle);
                }
                Logger.Error(ex, "WorkOnMainWindowHandle");
            }
        }

        /// <summary>
        /// Runs on the thread pool without blocking the caller. It clears the temp folder except
        /// for any subfolder named Whiteboard, then clears the internet cache.
        /// </summary>
        private void CleanTemporaryFolder()
        {
            Task.Run(() =>
            {
                try
                {
                    TryDeleteFiles(Path.GetTempPath(), new[] { "Whiteboard" }, null);

                    var cache = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                    TryDeleteFiles(cache, null, null);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Clean temporary folders");
                }
            });
        }

        /// <summary>
        /// Deletes only the top-level files and subfolders of dir, subfolders recursively. A
        /// missing dir throws to the caller, while items that cannot be deleted are skipped
        /// silently.
        /// </summary>
        private void TryDeleteFiles(string dir, string[] ignoreDir = null, string[] ignoreFiles = null)
        {
            var directory = new DirectoryInfo(dir);
            foreach (System.IO.FileInfo file in directory.GetFiles())
            {
                // Files are skipped when their name contains an ignore entry, ignoring case.
                if (ignoreFiles != null && ignoreFiles.Any(ignoreFile => file.Name.Contains(ignoreFile, StringComparison.OrdinalIgnoreCase)))
                    continue;

                try
                {
                    file.Delete();
                }
                catch { }
            }

            foreach (System.IO.DirectoryInfo folder in directory.GetDirectories())
            {
                // Folders are skipped only when the name equals an ignore entry exactly, ignoring
                // case.
                if (ignoreDir != null && ignoreDir.Any(i => i.Equals(folder.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                try
                {
                    folder.Delete(true);
                }
                catch { }
            }
        }
    }
}
