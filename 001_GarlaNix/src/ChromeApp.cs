/*
 * Launches an external browser process in app mode for a URL and follows its top-level window
 * through a system window hook and process polling. Initialize registers the hook before starting
 * the process, so window-creation events during startup reach the handler. Whichever path finds a
 * handle first wins, since SetAppHandle ignores later handles and raises Started once. Hook
 * activation events switch isActivated, and destroying the tracked window calls Dispose. Dispose
 * cancels the token, which disposes the hook and ends polling, then sends WM_CLOSE to the window
 * and raises Disposed.
 */
using WhiteboardBase;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GarlaNix
{
    public class ChromeApp : IDisposable
    {
        /// <summary>
        /// Changed only through SetAppHandle and the hook's activation handler, so Activated and
        /// Deactivated alternate.
        /// </summary>
        protected bool isActivated = false;
        protected readonly CancellationTokenSource liveCTS;
        protected readonly CancellationToken liveToken;

        public event EventHandler Started;
        public event EventHandler Disposed;
        public event EventHandler Activated;
        public event EventHandler Deactivated;

        public string Url { get; }
        public IntPtr AppHandle { get; private set; }

        public ChromeApp(string url)
        {
            if (string.IsNullOrEmpty(url)) 
            {
                throw new Exception("Url not valid");
            }

            this.liveCTS = new CancellationTokenSource();
            this.liveToken = liveCTS.Token;

            this.Url = url;
            this.Initialize();
        }

        /// <summary>
        /// A second call, such as one caused by the destroyed-window event after WM_CLOSE, finds
        /// the token cancelled and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!liveCTS.IsCancellationRequested)
            {
                liveCTS?.TryCancel();
                liveCTS?.Dispose();

                if (AppHandle != IntPtr.Zero) 
                {
                    // WM_CLOSE asks the window to close itself; SendMessage waits until the window
                    // has handled it.
                    SystemUtils.SendMessage(AppHandle, SystemUtils.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }

                this.Disposed?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool Activate()
        {
            if (AppHandle != IntPtr.Zero)
            {
                SystemUtils.WINDOWPLACEMENT placement = new SystemUtils.WINDOWPLACEMENT();
                SystemUtils.GetWindowPlacement(this.AppHandle, ref placement);

                if (placement.flags == SystemUtils.WPF_RESTORETOMAXIMIZED)
                {
                    SystemUtils.ShowWindow(this.AppHandle, SystemUtils.SW_SHOWMAXIMIZED);
                }
                else
                {
                    SystemUtils.ShowWindow(this.AppHandle, SystemUtils.SW_RESTORE);
                }

                SystemUtils.SetForegroundWindow(this.AppHandle);
                return true;
            }
            return false;
        }

        protected virtual void Initialize()
        {
            // The hook must be in place before the process starts, or the creation of its first
            // window could go unseen.
            RegisterHook();
            StartProcess();
        }
        private void RegisterHook()
        {
            WindowsHook hook = new WindowsHook();

            hook.WindowCreated += (sx, ex) =>
            {
                // Matches on the executable file name alone, compared without case, so a path
                // ending in CHROME.EXE also matches; once a handle is set, new windows are
                // ignored.
                if (AppHandle == IntPtr.Zero)
                {
                    string imageFileName = SystemUtils.GetProcessImageFileName(ex.Handler);
                    if (!string.IsNullOrEmpty(imageFileName) && string.Equals(Path.GetFileName(imageFileName), "chrome.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        this.SetAppHandle(ex.Handler);
                    }
                }
            };
            hook.WindowActivated += (sx, ex) =>
            {
                // Activation events are ignored until the tracked window is known.
                if (AppHandle != IntPtr.Zero)
                {
                    if (this.AppHandle == ex.Handler)
                    {
                        if (!this.isActivated)
                        {
                            this.isActivated = true;
                            this.Activated?.Invoke(this, EventArgs.Empty);
                        }
                    }
                    else if (this.isActivated)
                    {
                        this.isActivated = false;
                        this.Deactivated?.Invoke(this, EventArgs.Empty);
                    }
                }
            };
            hook.WindowDestroyed += (sx, ex) =>
            {
                if (this.AppHandle == ex.Handler)
                {
                    this.Dispose();
                }
            };

            // Ties the hook's lifetime to the token, so Dispose also removes the hook.
            liveToken.Register(() => {
                hook?.Dispose();
            });
        }
        private async void StartProcess()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = @"chrome.exe",
                Arguments = "--app=\"" + this.Url.Replace("\"", "%22") + "\"",
                UseShellExecute = true
            };

            // Disposing the Process object releases the handle to the process and leaves the
            // launched browser running.
            using (Process process = Process.Start(startInfo))
            {
                // Waits in 5 ms steps while the token is live, the process is running, the hook
                // has found no handle and the process shows no main window.
                while (!liveToken.IsCancellationRequested && (!process.HasExited && AppHandle == IntPtr.Zero && process.MainWindowHandle == IntPtr.Zero))
                {
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        this.SetAppHandle(process.MainWindowHandle);
                    }
                    else
                    {
                        await Task.Delay(5);
                    }
                }
            }
        }
        private void SetAppHandle(IntPtr handle)
        {
            // Only the first handle is kept, whether it came from the hook or from polling.
            if (AppHandle == IntPtr.Zero) 
            {
                AppHandle = handle;
                Started?.Invoke(this, EventArgs.Empty);

                // Covers a window that is already in the foreground, since its activation event
                // may have come before the handle was known.
                if (!this.isActivated && (this.AppHandle == SystemUtils.GetForegroundWindow())) 
                {
                    this.isActivated = true;
                    this.Activated?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
