/*
 * Hosts a window that centres itself on a given monitor and stays open until code asks it to
 * close. The constructor stores the monitor handle and hooks Loaded and Closing. On Loaded, the
 * window is moved onto that monitor, measured and then centred. Closing is cancelled until
 * ForceClose sets the flag.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Galvitia.Service.Automation.Controls
{
    using Galvitia.Service.Helper;
    public abstract class CenteredWindowBase : Window
    {
        /// <summary>
        /// Stays false for user or system close requests, which Closing cancels; only ForceClose
        /// sets it.
        /// </summary>
        protected bool forceClose = false;
        protected readonly IntPtr monitorHandle;

        public CenteredWindowBase(IntPtr monitorHandle)
        {
            this.monitorHandle = monitorHandle;
            this.Loaded += MonitorWindowBase_Loaded;
            this.Closing += MonitorWindowBase_Closing;
        }

        void MonitorWindowBase_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!forceClose)
            {
                e.Cancel = true;
            }
        }

        async void MonitorWindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            this.UpdateLayout();

            // Wait that window is available to get the correct layout size
            await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

            // Center window on selected monitor
            System.Windows.Forms.Application.DoEvents();

            IntPtr hWnd = new WindowInteropHelper(this).EnsureHandle();
            var monitorInfoEx = new Interop.MonitorInfoEx();
            monitorInfoEx.Size = System.Runtime.InteropServices.Marshal.SizeOf(monitorInfoEx);
            Interop.GetMonitorInfo(monitorHandle, ref monitorInfoEx);

            IntPtr hWndInsertAfter = Interop.HWND_TOPMOST;
            // The window is first moved to the monitor's top-left corner at its current size and
            // laid out again, and only then is its rect read.
            Interop.SetWindowPos(hWnd, hWndInsertAfter, monitorInfoEx.Monitor.Left, monitorInfoEx.Monitor.Top, 0, 0, Interop.SWP_NOSIZE | Interop.SWP_NOZORDER);
            this.UpdateLayout();

            Interop.RECT rect;
            Interop.GetWindowRect(hWnd, out rect);
            // Centres using the measured rect: with a monitor Left of 1920, Width of 1920 and a
            // window 800 wide, x = 1920 + (1920 - 800) / 2 = 2480; y is found the same way from
            // Top and Height.
            Interop.SetWindowPos(hWnd, hWndInsertAfter, monitorInfoEx.Monitor.Left + (int)(((double)monitorInfoEx.Monitor.Width - rect.Width) / 2), monitorInfoEx.Monitor.Top + (int)(((double)monitorInfoEx.Monitor.Height - rect.Height) / 2), rect.Width, rect.Height, Interop.SWP_NOZORDER | 0x0020 | 0x0040);
        }

        public void ForceClose()
        {
            // Runs on the window's dispatcher, so it can be called from any thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.forceClose = true;
                this.Close();
            }));
        }
    }
}
