/*
 * Enumerates the top-level windows of every process with a given name, thread by thread. It hands
 * each window with the WS_VISIBLE style to a callback as a UI Automation element together with its
 * handle. The callback can call Cancel to stop the rest of the scan. Cancellation cannot be
 * undone, so each scan in GenericAutomation uses a new instance inside a using block. Dispose
 * forces a full garbage collection when automation was required, and Kill ends every process with
 * the name.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UIAComWrapper;
using Logger = Galvitia.Core.Logger;

namespace Galvitia.Service.Automation
{
    using Galvitia.Service.Helper;
    /// <summary>
    ///     Enum Windows for a given process
    /// </summary>
    public class ProcessMonitorWrapperEx : IDisposable
    {
        /// <summary>
        /// Set by the constructor. When true, Dispose forces a collection of all generations.
        /// </summary>
        private readonly bool _automationRequired;
        /// <summary>
        /// Taken once from the source. Cancel sets it, and both enumeration loops check it.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        ///     Process Name
        /// </summary>
        private readonly string _processName = string.Empty;

        /// <summary>
        ///     Constructor
        /// </summary>
        public ProcessMonitorWrapperEx(string processName, bool automationRequired = true)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            _processName = processName;
            _automationRequired = automationRequired;
        }

        /// <summary>
        ///     Dispose
        /// </summary>
        public void Dispose()
        {
            if (_automationRequired)
            {
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            }
        }

        /// <summary>
        ///     Cancel operation
        /// </summary>
        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Kill Process
        /// </summary>
        public void Kill()
        {
            // Each process with the name is killed. An exception from one Kill is swallowed so the
            // remaining processes are still tried.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(_processName).ToList())
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                    // Do nothing
                }
            }
        }

        /// <summary>
        ///     Enumerate all visible windows that belongs to the process
        /// </summary>
        public void EnumVisibleWindows(Action<AutomationElement, IntPtr> action)
        {
            // Cancellation is checked per thread and per window, not per process. After Cancel,
            // each remaining process still has its thread list fetched, but its loop breaks at the
            // first thread.
            foreach (var process in Process.GetProcessesByName(_processName))
            {
                foreach (ProcessThread thread in process.Threads)
                {
                    if (_cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    Interop.EnumThreadWindows(thread.Id,
                        (hWnd, lParam) =>
                        {
                            if (_cancellationToken.IsCancellationRequested)
                            {
                                // Returning true lets EnumThreadWindows continue, so after
                                // cancellation the remaining windows are passed over without any
                                // work.
                                return true;
                            }

                            // GWL_STYLE, WS_VISIBLE
                            if ((Interop.GetWindowLong(hWnd, -16) & 0x10000000L) != 0)
                            {
                                // extract windows element
                                try
                                {
                                    // An element that vanishes before it can be read throws
                                    // ElementNotAvailableException, which is dropped silently.
                                    // Other exceptions, including those from the callback, are
                                    // logged, and enumeration moves on to the next window.
                                    var element = AutomationElement.FromHandle(hWnd);
                                    if (element != null)
                                    {
                                        action(element, hWnd);
                                    }
                                }
                                catch (ElementNotAvailableException)
                                {
                                    // avoid logging all these
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex, "EnumVisibleWindows");
                                }
                            }

                            return true;
                        },
                        IntPtr.Zero);
                }
            }
        }
    }
}
