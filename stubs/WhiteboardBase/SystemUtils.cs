// Stand-in for the whiteboard host SDK: its Win32 wrappers (user32/psapi), called as the host calls them; where
// Galvitia.Service.Helper.Interop declares the call, and for the computer's description or name (ComputerHelper), they hand on.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Galvitia.Service.Helper;
using Galvitia.State.Enum;
using Win32 = Galvitia.Service.Helper.Interop;

namespace WhiteboardBase
{
    public static class SystemUtils
    {
        public const int SW_SHOWMAXIMIZED = 3;
        public const int SW_RESTORE = 9;
        public const int WPF_RESTORETOMAXIMIZED = 2;
        public const int WM_CLOSE = 0x0010;

        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public System.Drawing.Point ptMinPosition;
            public System.Drawing.Point ptMaxPosition;
            public System.Drawing.Rectangle rcNormalPosition;
        }

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public static IntPtr GetForegroundWindow() => Win32.GetForegroundWindow();

        public static bool SetForegroundWindow(IntPtr hWnd) => Win32.SetForegroundWindow(hWnd);

        public static bool ShowWindow(IntPtr hWnd, int nCmdShow) => Win32.ShowWindow(hWnd, (ShowWindowCommands)nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam) => Win32.SendMessageM(hWnd, (uint)msg, wParam, lParam);

        public static bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int uFlags) =>
            Win32.SetWindowPos(hWnd, new IntPtr(hWndInsertAfter), x, y, cx, cy, (uint)uFlags);

        public static int GetWindowLong(IntPtr hWnd, int nIndex) => Win32.GetWindowLong(hWnd, nIndex);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public static string GetProcessImageFileName(IntPtr hWnd)
        {
            try
            {
                Win32.GetWindowThreadProcessId(hWnd, out var processId);
                return Process.GetProcessById(processId).MainModule?.FileName;
            }
            catch
            {
                return null;
            }
        }

        public static Point GetCursorPos(UIElement relativeTo) => System.Windows.Input.Mouse.GetPosition(relativeTo);

        public static string GetMachineComputerDescriptionOrName() => ComputerHelper.ExtractComputerName();

        /// <summary>
        /// Plain: the host shows the Windows task switcher; nothing is simulated here.
        /// </summary>
        public static Task SimulateTaskSwitcherAsync() => Task.CompletedTask;

        /// <summary>
        /// Plain: the host minimizes every other top-level window; nothing is minimized here.
        /// </summary>
        public static void MinimizeOtherWindows(IntPtr keepHandle)
        {
        }
    }
}
