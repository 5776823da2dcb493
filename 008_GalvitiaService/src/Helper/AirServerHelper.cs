/*
 * Starts an AirServer.exe found in an "AirServer" folder beside the executing assembly as a hidden
 * child process. It reads the process's stdout and stderr line by line and parses each line into
 * AirServerOutputData holding time, protocol, session state, session id and message.
 * LaunchAndMonitor reacts to session Created and Destroyed lines, and on exit it relaunches while
 * _relaunchOnExit is set, unless the last line reported an activation or signing-certificate
 * failure. Setup arms a cache-folder watcher that restarts the process, and Stop clears the
 * relaunch flag before killing so no exit handler restarts it. SetupRegistries and DeleteRegistry
 * prepare per-user registry settings before launch.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.Core;
using Galvitia.Service.Data;
using Galvitia.Service.Enumeration;
using Galvitia.State.Enum;

namespace Galvitia.Service.Helper
{
    public class AirServerHelper
    {
        /// <summary>
        /// Created lazily on first read of Instance; the constructor is public, so further
        /// instances, each with its own watcher and flags, can still exist.
        /// </summary>
        static AirServerHelper _instance = null;
        public static AirServerHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AirServerHelper();
                }
                return _instance;
            }
        }

        public AirServerHelper() { }

        /// <summary>
        /// Set by LaunchAndMonitor before starting and cleared by Stop; the exit callback and the
        /// file watcher relaunch only while it is true.
        /// </summary>
        private bool _relaunchOnExit = false;
        private FileSystemWatcher _fileWatcher;
        /// <summary>
        /// Screen layout that MoveToForeground uses to place the window on the Presentation screen.
        /// </summary>
        private List<ScreenDefinition> _screenDefinitions;

        /// <summary>
        /// Can be called again: a null argument keeps the stored screens, and the watcher is built
        /// only on the first call.
        /// </summary>
        public void Setup(List<ScreenDefinition> screenDefinitions = null)
        {
            _screenDefinitions = screenDefinitions ?? _screenDefinitions;
            if (_fileWatcher == null)
            {
                if (!Directory.Exists(ConstantData.CacheFolder))
                {
                    Directory.CreateDirectory(ConstantData.CacheFolder);
                }
                // Creating a file with exactly this name in the cache folder triggers the restart;
                // Created is raised only on creation, so an existing file must be removed and
                // recreated to signal again.
                _fileWatcher = new FileSystemWatcher(ConstantData.CacheFolder, "airserverrestart");
                _fileWatcher.EnableRaisingEvents = true;
                _fileWatcher.Created += (s, e) =>
                {
                    // Stop clears the flag and kills the process, so the killed process's exit
                    // callback does not relaunch; after the 2 s pause LaunchAndMonitor sets the
                    // flag again and starts a fresh instance.
                    if (_relaunchOnExit)
                    {
                        Stop();
                        Thread.Sleep(2000);
                        LaunchAndMonitor();
                    }
                };
            }
        }

        /// <summary>
        /// Clearing the flag first means the Exited handlers of the killed processes find it false
        /// and end there; a failed Kill is logged and the loop goes on to the next process.
        /// </summary>
        public void Stop()
        {
            _relaunchOnExit = false;
            var processList = Process.GetProcessesByName("AirServer").ToList();

            foreach (var process in processList)
            {
                try
                {
                    process.Kill();
                }
                catch (Exception _ex)
                {
                    Logger.Error(_ex, "Unable to stop AirServer process.");
                }
            }
        }

        /// <summary>
        /// With no AirServer running, it sets the relaunch flag and starts the executable on a
        /// thread-pool task; if the file is missing, nothing starts but the flag stays set. With
        /// one running, it waits 2 s, kills the first match and calls itself, so the next pass
        /// normally finds none and launches.
        /// </summary>
        public void LaunchAndMonitor()
        {
            var processList = Process.GetProcessesByName("AirServer").ToList();
            if (!processList.Any())
            {
                _relaunchOnExit = true;
                var filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "AirServer", "AirServer.exe");
                if (File.Exists(filePath))
                {
                    Task.Run(() =>
                    {
                        LaunchWithOutput(filePath, string.Empty,
                        (airServerOutput) =>
                        {
                            Logger.Debug("airServerOutput: " + airServerOutput.State.ToString());
                            // Only Created and Destroyed reach the stats message below; every
                            // other state returns from the callback here.
                            switch (airServerOutput.State)
                            {
                                case AirServerStateEnum.Created:
                                    // A new session also asks the pod to ensure a meeting before
                                    // the stats are sent.
                                    Interop.SendMessageToPod($"ensuremeeting");
                                    break;
                                case AirServerStateEnum.Destroyed:
                                    break;
                                default:
                                    return;
                            }

                            // The key joins the prefix with the state name, e.g.
                            // StatsAirserverCreated; the time is sent as a DateTimeOffset using
                            // the local offset for that moment. The send runs on its own task and
                            // is not awaited.
                            Task.Run(async () => await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage($"StatsAirserver{airServerOutput.State}", new
                            {
                                Time = new DateTimeOffset(airServerOutput.Time, TimeZoneInfo.Local.GetUtcOffset(airServerOutput.Time)),
                                airServerOutput.Protocol,
                                airServerOutput.SessionId
                            })));
                        },
                        () =>
                        {
                            Logger.Debug("_lastOutput:" + _lastOutput);
                            // _lastOutput is the last non-empty sanitized line from either stream;
                            // if it contains one of these two phrases, matched case-insensitively,
                            // the relaunch loop ends instead of starting again.
                            if (_lastOutput.Contains("Activation failed", StringComparison.OrdinalIgnoreCase) || _lastOutput.Contains("invalid client signing certificate", StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.Debug("_lastOutput 2: " + _lastOutput);
                                return; // stop 
                            }

                            // A deliberate Stop has already cleared this flag, so only an
                            // unplanned exit leads to a new launch.
                            if (_relaunchOnExit)
                            { 
                                LaunchAndMonitor();
                            }
                        });
                    });
                }
            }
            else
            {
                try
                {
                    Logger.Debug("Waiting Aiserver restart...");
                    Thread.Sleep(2000);
                    Logger.Debug("Try to kill and restart Airserver process");
                    var process = Process.GetProcessesByName("AirServer").FirstOrDefault();
                    // If the process ended during the wait, FirstOrDefault yields null and nothing
                    // is killed; the recursive call then checks again.
                    process?.Kill();
                    LaunchAndMonitor();
                }
                catch (Exception ex)
                {
                    // Any exception in the kill-and-retry branch is swallowed without logging.
                    ex.ToString();
                }
            }
        }

        /// <summary>
        /// Written by TryProcessLine on thread-pool tasks and read by the exit callback in
        /// LaunchAndMonitor.
        /// </summary>
        private string _lastOutput = string.Empty;
        /// <summary>
        /// If the file is missing, it returns without calling eventExited; if starting throws,
        /// eventExited is called from the catch, so the caller's relaunch logic still runs.
        /// </summary>
        public void LaunchWithOutput(string filePath, string arguments, Action<AirServerOutputData> callbackOutput = null, Action eventExited = null)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    // EnableRaisingEvents is required for the Exited event to fire.
                    var process = new Process { EnableRaisingEvents = true };
                    // Both streams are redirected, which requires UseShellExecute false; the
                    // working directory is the executable's own folder, so relative paths in the
                    // child resolve there.
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = filePath,
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        StandardOutputEncoding = System.Text.Encoding.UTF8,
                        WorkingDirectory = Path.GetDirectoryName(filePath)
                    };
                    // Each line is handled on its own task, so callbacks for consecutive lines can
                    // run at the same time and finish out of order.
                    process.OutputDataReceived += (s, e) => Task.Run(() => TryProcessLine(e, callbackOutput));
                    process.ErrorDataReceived += (s, e) => Task.Run(() => TryProcessLine(e, callbackOutput));
                    process.Exited += (sender, e) =>
                    {
                        Logger.Info($"AirServer exited.");
                        eventExited?.Invoke();
                    };
                    process.Start();
                    // The asynchronous reads can only begin after Start; a stream whose read is
                    // never begun raises no data events.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AirServerHelper.LaunchWithOutput");
                eventExited?.Invoke();
            }
        }

        /// <summary>
        /// Writes per-user values under SOFTWARE\App Dynamic\AirServer: the Display windowFlags
        /// from fullScreen, the GoogleCast prompt and Miracast pin strings, and the AirPlay
        /// authMode (RandomNumer or None). CreateSubKey opens a key if it exists or creates it. The
        /// two blocks have separate try blocks, so a failure in the first still lets the activation
        /// copy run.
        /// </summary>
        public void SetupRegistries(bool fullScreen, bool promptPin)
        {
            try
            {
                using (var currentUserKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true))
                {
                    var airserverDisplay = currentUserKey.CreateSubKey("App Dynamic").CreateSubKey("AirServer").CreateSubKey("Display");
                    var displayWindowFlagsNewValue = fullScreen
                        ? (Int32)AirServerDisplayOptions.FullScreen
                        : (Int32)AirServerDisplayOptions.BorderLess;
                    airserverDisplay.SetValue("windowFlags", displayWindowFlagsNewValue, RegistryValueKind.DWord);

                    var airserverServices = currentUserKey.CreateSubKey("App Dynamic").CreateSubKey("AirServer").CreateSubKey("Services");
                    var googleCast = airserverServices.CreateSubKey("GoogleCast");
                    // bool.ToString gives "True" or "False", and lowering stores "true" or "false"
                    // as the string value.
                    googleCast.SetValue("prompt", promptPin.ToString().ToLower(), RegistryValueKind.String);
                    var miracast = airserverServices.CreateSubKey("Miracast");
                    miracast.SetValue("pin", promptPin.ToString().ToLower(), RegistryValueKind.String);
                    var airplay = airserverServices.CreateSubKey("AirPlay");
                    airplay.SetValue("authMode", (promptPin ? (int)AirServerAuthModeEnum.RandomNumer : (int)AirServerAuthModeEnum.None), RegistryValueKind.DWord);

                    currentUserKey.Flush();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AirServerHelper.SetupRegistries[Display,Services]");
            }

            try
            {
                string value = string.Empty;
                using (var localMachineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE"))
                {
                    // Opened read-only; the null-conditional chain yields null when any key is
                    // missing, and "as string" also yields null for a non-string value. The same
                    // subkey name is used in the write below.
                    value = localMachineKey.OpenSubKey("App Dynamic")?.OpenSubKey("AirServer")?.OpenSubKey("ProductActication")?.GetValue("machineActivation") as string;
                }
                // Copied only when non-blank, so otherwise an existing per-user value is left as
                // it is.
                if(!string.IsNullOrWhiteSpace(value))
                {
                    using (var currentUserKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true))
                    {
                        var productActication = currentUserKey.CreateSubKey("App Dynamic").CreateSubKey("AirServer").CreateSubKey("ProductActication");
                        productActication.SetValue("machineActivation", value, RegistryValueKind.String);
                        currentUserKey.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AirServerHelper.SetupRegistries[ProductActivation]");
            }
        }

        public void DeleteRegistry()
        {
            try
            {
                using (var currentUserKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true))
                {
                    // DeleteSubKeyTree throws for a missing key, so the subtree named here is
                    // looked up first and removed only if present.
                    if (currentUserKey.OpenSubKey("XYZ Holdings llc.") != null)
                    {
                        currentUserKey.DeleteSubKeyTree("XYZ Holdings llc.");
                    }
                    currentUserKey.Flush();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AirServerHelper.DeleteRegistry");
            }
        }

        #region private methods

        private string SanitizeOutput(string text)
        {
            // Sanitize output - remove color tags
            text = Regex.Replace(text, @"\u001b?\[[0-9]{1,3};[0-9]{1,3};[0-9]{1,3}m", "");
            // The three-number pattern runs first so a shorter pattern cannot strip only part of a
            // longer code.
            text = Regex.Replace(text, @"\u001b?\[[0-9]{1,3};[0-9]{1,3}m", "");
            text = Regex.Replace(text, @"\u001b?\[[0-9]{1,3}m", "");
            return text;
        }

        private AirServerOutputData ParseAirServerOutput(string output)
        {
            var splitText = output.Split(new[] { " W ", " I ", ": ", " - " }, StringSplitOptions.None);
            var sessionIdAndState = GetAirServerState(splitText, output);
            var message = GetMessage(splitText);
            return new AirServerOutputData
            {
                Time = GetDateTime(splitText),
                Protocol = GetAirServerProtocol(splitText, output),
                State = sessionIdAndState.Item2,
                SessionId = sessionIdAndState.Item1,
                Message = message,
                Output = output
            };
        }

        private DateTime GetDateTime(string[] splitText)
        {
            // The first piece has its brackets removed before parsing, e.g. "[20200703]
            // 9:05:01.250" parses; any other shape gives DateTime.Now.
            if (!DateTime.TryParseExact(
                                                  // [date] H:mm:ss.### [category]: [...]
                (splitText.Length > 0 ? splitText[0].Replace("[", "").Replace("]", "").Trim() : string.Empty),
                "yyyyMMdd H:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None,
                out DateTime time))
                time = DateTime.Now;
            return time;
        }

        /// <summary>
        /// The test is case-sensitive on lowercase "airplay" or "miracast" in the second piece, or
        /// in the whole line if that piece is blank; every other line, related or not, is reported
        /// as GoogleCast.
        /// </summary>
        private AirServerProtocolEnum GetAirServerProtocol(string[] splitText, string completeText)
        {
            // [date] H:mm:ss.###
            //            [category] Enter 
            var category = (splitText.Length > 1 && !string.IsNullOrWhiteSpace(splitText[1]) ? splitText[1] : completeText);
            if (category.Contains("airplay"))
            {
                return AirServerProtocolEnum.AirPlay;
            }
            else if (category.Contains("miracast"))
            {
                return AirServerProtocolEnum.Miracast;
            }
            else
            {
                return AirServerProtocolEnum.GoogleCast;
            }
        }

        /// <summary>
        /// Returns (sessionId, state). The third piece (or the whole line) is lowercased, and a
        /// line containing "dummy" stays Unknown even if it mentions a session. The id is searched
        /// in the full line only for Created or Destroyed, case-insensitively, allowing an optional
        /// "[" before the digits; it stays 0 when the search or the parse fails.
        /// </summary>
        private Tuple<Int64, AirServerStateEnum> GetAirServerState(string[] splitText, string completeText)
        {
            // [date] H:mm:ss.### [category]: Dummy  [64-bit session ID]: [session.state state=Preparing]
            // [date] H:mm:ss.### [category]: Session created: [64-bit session ID] [token]
            // [date] H:mm:ss.### [category]: Token: "[token]" [64-bit session ID] , destroy reason = [shutdown=true, callbacksOnly=true, explicit=true, activationFailed=false]
            // [date] H:mm:ss.### [category]: ### Session destroyed: [64-bit session ID] [token]
            var stateText = splitText.Length > 2 && !string.IsNullOrWhiteSpace(splitText[2]) ? splitText[2] : completeText;
            stateText = stateText.ToLower();
            var state = AirServerStateEnum.Unknown;
            Int64 sessionId = 0;
            if (!stateText.Contains("dummy"))
            {
                if (stateText.Contains("session created"))
                {
                    state = AirServerStateEnum.Created;
                }
                else if (stateText.Contains("session destroyed"))
                {
                    state = AirServerStateEnum.Destroyed;
                }
            }
            if (state != AirServerStateEnum.Unknown)
            {
                // sessionId is after W 20200703 11:36:36.728 session.airplay.server: Session created: 14693407366935504147 {discoveryId=509a0242-80d4-11ea-bbce-562001b2e131}
                // or after W 20200703 11:36:36.737 session.airplay.server: {_:gOvu1mYM6scj1eH77PvxPmikQJqx2kspNt3H0B38r7U} Session destroyed: 14693407366935504147
                var idMatch = Regex.Match(completeText, @"session (?:created|destroyed):\s*\[?(\d+)", RegexOptions.IgnoreCase);
                if (idMatch.Success && UInt64.TryParse(idMatch.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out UInt64 unsignedSessionId))
                {
                    // Parsed as unsigned and reinterpreted as Int64, so ids above Int64.MaxValue
                    // turn negative: 14693407366935504147 − 2^64 = −3753336706774047469.
                    sessionId = unchecked((Int64)unsignedSessionId);
                }
            }
            return Tuple.Create(sessionId, state);
        }

        private string GetMessage(string[] splitText)
        {
            // Joins every piece from the fourth onward with single spaces; the separators removed
            // by Split are not restored, so a ": " inside the message becomes " ".
            return string.Join(" ", splitText.Length > 3 ? splitText.Skip(3) : Enumerable.Empty<string>());
        }

        /// <summary>
        /// A null or empty Data value, which is also what arrives at stream end, is skipped. A line
        /// containing "failed" (case-sensitive) goes to the error log, any other line to the info
        /// log. The callback runs before MoveToForeground, which blocks this task for several
        /// seconds on Created. Exceptions are logged so that one bad line does not affect later
        /// ones.
        /// </summary>
        private void TryProcessLine(DataReceivedEventArgs e, Action<AirServerOutputData> callbackOutput = null)
        {
            try
            {
                string result = e.Data;
                if (!String.IsNullOrEmpty(result))
                {
                    result = SanitizeOutput(result);
                    _lastOutput = result;
                    if(result.Contains("failed"))
                    {
                        Logger.ErrorAirserver(result);
                    }
                    else
                    {
                        Logger.InfoAirserver(result);
                    }
                    var output = ParseAirServerOutput(result);
                    callbackOutput?.Invoke(output);
                    if (output.State == AirServerStateEnum.Created)
                    {
                        MoveToForeground();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "TryProcessLine");
            }
        }

        /// <summary>
        /// Polls every 500 ms for a visible main window and enables foreground access once one is
        /// found. It then restores the window and moves it to the Presentation screen from
        /// _screenDefinitions nine times at 500 ms intervals, whether or not the first loop
        /// succeeded, using the last handle seen, which may be IntPtr.Zero.
        /// </summary>
        private void MoveToForeground()
        {
            int tries = 10;
            IntPtr airServerWindow = IntPtr.Zero;
            bool success = false;
            // Pre-decrementing from 10 gives tries values 9 down to 1, so each loop runs at most
            // nine times.
            while (--tries > 0 && !success)
            {
                Thread.Sleep(500);
                var airServer = Process.GetProcessesByName("AirServer").FirstOrDefault();
                airServerWindow = airServer.MainWindowHandle;
                if (airServerWindow != IntPtr.Zero && WindowsHelper.IsVisible(airServerWindow))
                {
                    success = Interop.EnableWindowProcessForegroundAccessibility(airServer.MainWindowHandle);
                }
            }

            Logger.Debug("AirServerHelper.EnableWindowProcessForegroundAccessibility: " + success.ToString());

            tries = 10;
            while (--tries > 0)
            {
                Thread.Sleep(500);
                Interop.ShowWindow(airServerWindow, ShowWindowCommands.Restore);
                WindowsHelper.MoveWindowToScreenByAppType(airServerWindow, _screenDefinitions, ApplicationType.Presentation, false);
            }
        }

        #endregion

    }
}
