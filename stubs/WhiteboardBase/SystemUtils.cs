// Stand-in for the whiteboard host SDK: its Win32 wrappers (user32/psapi), called as the host calls them; the computer's
// description or name is Galvitia.Service.Helper.ComputerHelper's.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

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

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int uFlags);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        public static string GetProcessImageFileName(IntPtr hWnd)
        {
            try
            {
                GetWindowThreadProcessId(hWnd, out var processId);
                return Process.GetProcessById((int)processId).MainModule?.FileName;
            }
            catch
            {
                return null;
            }
        }

        public static Point GetCursorPos(UIElement relativeTo) => System.Windows.Input.Mouse.GetPosition(relativeTo);

        public static string GetMachineComputerDescriptionOrName() => Galvitia.Service.Helper.ComputerHelper.ExtractComputerName();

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
