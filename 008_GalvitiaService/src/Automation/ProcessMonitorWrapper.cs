/*
 * Finds running processes by name so callers can kill them or visit their windows as UI Automation
 * elements. EnumVisibleWindows walks every thread of every matching process and enumerates that
 * thread's windows. It keeps those whose style has the tested flag set and hands each one, with
 * its handle, to the caller's action. Cancel stops further window work for the lifetime of the
 * instance, since the token is never reset. Dispose forces a full garbage collection when
 * automation was requested.
 */
using System;
using Galvitia.Core;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Automation;

namespace Galvitia.Service.Automation
{
    using Galvitia.Service.Helper;
    public class ProcessMonitorWrapper : IDisposable
    {
        readonly CancellationTokenSource _cancellationTokenSource;
        readonly CancellationToken _cancellationToken;
        private readonly bool _automationRequired;

        readonly string _processName = string.Empty;

        public ProcessMonitorWrapper(string processName, bool automationRequired)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            _processName = processName;
            _automationRequired = automationRequired;
        }

        public void Dispose()
        {
            if (_automationRequired)
            {
                // Ensure collecting of generated com data
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            }
        }

        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
        }

        public void Kill()
        {
            // ToList takes a snapshot of the matching processes. Kill throws for a process that
            // has already exited or cannot be killed; that exception is swallowed, so the
            // remaining processes are still tried.
            foreach (Process p in Process.GetProcessesByName(_processName).ToList())
            {
                try
                {
                    p.Kill();
                }
                catch
                {
                }
            }
        }

        public void EnumVisibleWindows(Action<AutomationElement, IntPtr> action)
        {
            foreach (Process p in Process.GetProcessesByName(_processName))
            {
                foreach (ProcessThread threat in p.Threads)
                {
                    Interop.EnumThreadWindows(threat.Id, (IntPtr hWnd, int lParam) =>
                    {
                        // After Cancel, the callback still returns true, so enumeration continues
                        // but each remaining window is skipped without work.
                        if (_cancellationToken.IsCancellationRequested)
                        {
                            return true;
                        }

                        long style = Interop.GetWindowLong(hWnd, -16);
                        if ((style & 0x10000000L) != 0)
                        {
                            try
                            {
                                // FromHandle can fail for a window that closes in the meantime.
                                // Any other exception is logged and that window is skipped, while
                                // enumeration goes on.
                                AutomationElement element = AutomationElement.FromHandle(hWnd);
                                if (element != null)
                                {
                                    action(element, hWnd);
                                }

                            }
                            catch (ElementNotAvailableException)
                            {
                                // Ignore this issue, happens sometimes if a windows will be closed while this call
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, "EnumVisibleWindows");
                            }
                        }

                        return true;
                    }, IntPtr.Zero);
                }
            }
        }
    }
}
