/*
 * Picks a people-counting camera from the names of the video capture devices, starts the matching
 * helper executable from the assembly folder on a background task, and parses its standard output
 * into counts. Each parsed count updates the minimum, maximum and average for the current meeting,
 * is passed to the optional callback, and is sent as an Aux_PeopleCount pipe message; a null count
 * is sent when reading ends. Changing MeetingId resets the statistics. An exited process is
 * restarted after 30 seconds unless Stop ran, and for Huddly an output line containing "error"
 * causes Stop, a 10-second wait and Start.
 */
using Galvitia.Core;
using Galvitia.Service.Data;
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galvitia.Service.Helper
{
    /// <summary>
    /// Helper class for retrieving people counts using an 3rd party external process (PanaCast/Huddly)
    /// </summary>
    public class PeopleCountHelper
    {
        private string _meetingId = string.Empty;
        private int? _minimumCount;
        private int? _maximumCount;
        /// <summary>
        /// Holds the mean of all values in _countRecords, recomputed in full on each count.
        /// </summary>
        private double _averageCount;

        private PeopleCountCamera _peopleCountCamera;
        private Action<int> _peopleCountCallback;
        /// <summary>
        /// Set by each launch and cleared by Stop; ExitedEvent relaunches only while it is true.
        /// </summary>
        private bool _relaunchOnExit;

        private static PeopleCountHelper _instance;
        private List<int> _countRecords = new List<int>();
        private readonly string _assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Process names are given without extension; LaunchAndMonitor appends .exe to build the
        /// path.
        /// </summary>
        private readonly string _panaCastApp = "AlviTec";
        private readonly string _huddlyApp = "HuddlyPeopleCount";

        /// <summary>
        /// Gets or sets the meeting identifier.
        /// </summary>
        /// <value>
        /// The meeting identifier.
        /// </value>
        public string MeetingId
        {
            set
            {
                // Counters reset only when the id actually changes, so assigning the same id keeps
                // the running statistics.
                if (_meetingId != value)
                    ResetCounters();
                _meetingId = value;
            }
            get
            {
                return _meetingId;
            }
        }

        /// <summary>
        /// Gets the minimum count of people recorded.
        /// </summary>
        /// <value>
        /// The minimum count.
        /// </value>
        public int MinimumCount => _minimumCount ?? 0;

        /// <summary>
        /// Gets the maximum count of people recorded.
        /// </summary>
        /// <value>
        /// The maximum count.
        /// </value>
        public int MaximumCount => _maximumCount ?? 0;

        /// <summary>
        /// Gets the average count of people recorded.
        /// </summary>
        /// <value>
        /// The average count.
        /// </value>
        public double AverageCount => _averageCount;

        /// <summary>
        /// Gets the singleton <see cref="PeopleCountHelper"/>.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static PeopleCountHelper Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new PeopleCountHelper();
                return _instance;
            }
        }

        /// <summary>
        /// Sterts the monitoring process.
        /// </summary>
        /// <param name="peopleCountCallback">The people event callback.</param>
        public void Start(Action<int> peopleCountCallback = null)
        {
            _peopleCountCamera = GetFirstCamera();
            // Passing null keeps the earlier callback. This is how the restarts from ExitedEvent
            // and ReadOutputLine, which call Start without arguments, keep reporting to the first
            // caller.
            _peopleCountCallback = peopleCountCallback ?? _peopleCountCallback;

            // With no matching camera (None), nothing is launched.
            switch (_peopleCountCamera)
            {
                case PeopleCountCamera.Jabra:
                    // Launching is skipped when a process with that name is already running;
                    // GetProcessesByName takes the name without .exe.
                    if (Process.GetProcessesByName(_panaCastApp).Any() == false)
                        System.Threading.Tasks.Task.Run(() => LaunchAndMonitor(_panaCastApp, "PANACAST-LICENSE-KEY-PLACEHOLDER"));
                    break;

                case PeopleCountCamera.Huddly:
                    if (Process.GetProcessesByName(_huddlyApp).Any() == false)
                        System.Threading.Tasks.Task.Run(() => LaunchAndMonitor(_huddlyApp, string.Empty));
                    break;
            }
        }

        /// <summary>
        /// Stops all monitoring processes.
        /// </summary>
        public void Stop()
        {
            string exeName = string.Empty;
            // Cleared before the kill so that the Exited handler does not schedule a restart.
            _relaunchOnExit = false;
            switch (_peopleCountCamera)
            {
                case PeopleCountCamera.Jabra:
                    exeName = _panaCastApp;
                    break;
                case PeopleCountCamera.Huddly:
                    exeName = _huddlyApp;
                    break;
            }

            var processList = Process.GetProcessesByName(exeName).ToList();
            foreach (var process in processList)
            {
                try
                {
                    process.Kill();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Unable to stop PeopleCount external process.");
                }
            }
        }

        private Process CreateProcess(string filePath, string arguments)
        {
            // EnableRaisingEvents is required for Exited to fire, and redirecting output requires
            // UseShellExecute to be false.
            var process = new Process { EnableRaisingEvents = true };
            process.StartInfo = new ProcessStartInfo
            {
                FileName = filePath,
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };

            process.Exited += ExitedEvent;

            return process;
        }

        private void LaunchAndMonitor(string exeName, string arguments)
        {
            // Set again on every launch, so a Start after Stop turns relaunching back on.
            _relaunchOnExit = true;

            var filePath = Path.Combine(_assemblyDir, $"{exeName}.exe");
            var process = CreateProcess(filePath, arguments);

            try
            {
                process.Start();
                string outputLine = string.Empty;

                // Blocks this background task until the process closes its output; ReadLine
                // returns null at end of stream, including after the process is killed.
                while ((outputLine = process.StandardOutput.ReadLine()) != null)
                {
                    ReadOutputLine(outputLine);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "PeopleCountHelper");
            }
            finally
            {
                // Runs however reading ends: a null count and a null streaming flag signal that
                // counting has stopped.
                SendStatistics(null, null);
                process?.Dispose();
            }
        }

        private void SendStatistics(int? count, bool? isStreaming)
        {
            Logger.Debug($"PeopleCountHelper sending statistics '{count}'");

            // The send is not awaited, so its result is dropped; MeetingId is read when the task
            // runs.
            System.Threading.Tasks.Task.Run(async () =>
            {
                return await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage("Aux_PeopleCount", new { MeetingId, PeopleCount = count, IsStreaming = isStreaming }));
            });
        }

        private void ReadOutputLine(string line)
        {
            if (!string.IsNullOrEmpty(line))
            {
                // The word is matched ignoring case anywhere in the line, so an error line is
                // never parsed as a count.
                if (line.Contains("error", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Warn($"PeopleCountHelper internal error - {line}");

                    if (_peopleCountCamera == PeopleCountCamera.Huddly)
                    {
                        Stop();
                        // Sleeps on the reader task between Stop and Start; Start then launches a
                        // new reader task of its own.
                        Thread.Sleep(10000);
                        Start();
                    }
                }
                else
                {
                    Logger.Debug($"PeopleCountHelper output - {line}");

                    // The expected form is "People count: 3, is streaming: True". Splitting on the
                    // comma gives two parts, the labels are removed, and 3 and true are parsed.
                    // Any other line is only logged.
                    var splits = line.Split(',');
                    if (splits.Length == 2 &&
                        int.TryParse(splits[0].Replace("People count:", "").Trim(), out var count) &&
                        bool.TryParse(splits[1].Replace("is streaming:", "").Trim(), out var isStreaming))
                    {
                        PeopleCountEvent(count, isStreaming);
                    }
                }
            }
        }

        private void ResetCounters()
        {
            _minimumCount = null;
            _maximumCount = null;
            _averageCount = 0;
            _countRecords.Clear();
        }

        private void PeopleCountEvent(int count, bool isStreaming)
        {
            _countRecords.Add(count);

            // The first count after a reset sets both bounds; after that they only widen.
            if (_minimumCount.HasValue)
                _minimumCount = _minimumCount.Value > count ? count : _minimumCount;
            else
                _minimumCount = count;

            if (_maximumCount.HasValue)
                _maximumCount = _maximumCount.Value < count ? count : _maximumCount;
            else
                _maximumCount = count;

            // Example: counts 2, 4, 3 give minimum 2, maximum 4 and average 9 / 3 = 3.0.
            _averageCount = (double)(_countRecords.Sum(c => c)) / (double)(_countRecords.Count);

            _peopleCountCallback?.Invoke(count);
            SendStatistics(count, isStreaming);
        }

        private void ExitedEvent(object sender, EventArgs e)
        {
            if (_relaunchOnExit)
            {
                Logger.Warn("PeopleCount external process exited. Will be restarted within 30 seconds.");

                System.Threading.Tasks.Task.Run(() =>
                {
                    // After this delay Start detects the camera again, so a different or missing
                    // camera changes what is launched.
                    System.Threading.Thread.Sleep(30000);
                    Start();
                });
            }
        }

        private PeopleCountCamera GetFirstCamera()
        {
            try
            {
                // Blocks until device enumeration completes; an error is logged and yields None.
                var devices = Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.VideoCapture).AsTask().Result;
                // Jabra is checked first, so it is chosen when both kinds of camera are attached.
                if (devices.Any(d => d.Name.Contains("jabra", StringComparison.OrdinalIgnoreCase)))
                    return PeopleCountCamera.Jabra;
                if (devices.Any(d => d.Name.Contains("huddly", StringComparison.OrdinalIgnoreCase)))
                    return PeopleCountCamera.Huddly;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"PeopleCountHelper.GetFirstCamera");
            }
            return PeopleCountCamera.None;
        }
    }
}
