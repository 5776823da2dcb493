using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Galvitia.Service.Data;
using Galvitia.State.Data;
using Galvitia.State.Enum;

namespace Galvitia.Service.Helper
{
    /// <summary>
    /// Lists the visible windows of the desktop and places windows on the room's screens.
    /// </summary>
    public static class WindowsHelper
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public ShowWindowCommands showCmd;
            public POINT ptMinPosition;
            public POINT ptMaxPosition;
            public Interop.RECT rcNormalPosition;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// The visible, titled windows in z-order (topmost first). When <paramref name="func"/> is
        /// given it sees each window as it is found and stops the walk by returning true.
        /// </summary>
        public static List<WindowData> EnumerateWindows(bool includeChildWindows = false, Func<WindowData, bool> func = null)
        {
            var windows = new List<WindowData>();
            var stopped = false;
            EnumWindowsProc onWindow = null;
            onWindow = (hWnd, lParam) =>
            {
                if (stopped)
                    return false;

                var window = ToWindowData(hWnd, windows.Count);
                if (window != null)
                {
                    windows.Add(window);
                    stopped = func?.Invoke(window) == true;
                }

                if (!stopped && includeChildWindows && lParam == IntPtr.Zero)
                    EnumChildWindows(hWnd, onWindow, new IntPtr(1));

                return !stopped;
            };
            EnumWindows(onWindow, IntPtr.Zero);
            return windows;
        }

        /// <summary>
        /// The window has the focus, or the focus is on one of the room program's own windows.
        /// </summary>
        public static bool IsWindowFocused(IntPtr hWnd, List<IntPtr> appWindowsHandles)
        {
            var foreground = Interop.GetForegroundWindow();
            return foreground == hWnd || (appWindowsHandles != null && appWindowsHandles.Contains(foreground));
        }

        public static bool IsVisible(IntPtr hWnd)
        {
            return Interop.IsWindowVisible(hWnd) && !Interop.IsIconic(hWnd);
        }

        /// <summary>
        /// Places a window by what it shows: conference windows and presentations go to the second
        /// screen when there is one, everything else to the room's main screen.
        /// </summary>
        public static void MoveWindowToScreenByAppType(IntPtr hWnd, List<ScreenDefinition> screenDefinitions, ApplicationType appType, bool activate = true, WindowAlignmentEnum alignment = WindowAlignmentEnum.Maximized)
        {
            var screenType = appType == ApplicationType.Normal ? ScreenDefinitionType.Main : ScreenDefinitionType.Extended;
            var screen = FindScreen(screenDefinitions, screenType) ?? FindScreen(screenDefinitions, ScreenDefinitionType.Main);
            MoveWindowToScreen(hWnd, screen, alignment, activate);
        }

        public static void MoveWindowToScreenByScreenType(IntPtr hWnd, List<ScreenDefinition> screenDefinitions, ScreenDefinitionType screenType, WindowAlignmentEnum alignment = WindowAlignmentEnum.Maximized)
        {
            MoveWindowToScreen(hWnd, FindScreen(screenDefinitions, screenType), alignment, true);
        }

        private static ScreenDefinition FindScreen(List<ScreenDefinition> screenDefinitions, ScreenDefinitionType screenType)
        {
            return screenDefinitions?.FirstOrDefault(s => s.ScreenType == screenType && s.Visible)
                ?? (screenType == ScreenDefinitionType.Main ? screenDefinitions?.FirstOrDefault(s => s.IsPrimary) : null);
        }

        /// <summary>
        /// Maximized fills the screen; Left takes its left half; Center and Middle centre the window
        /// across and down at its own size; DragNDrop moves it to the screen's corner at its own size.
        /// </summary>
        private static void MoveWindowToScreen(IntPtr hWnd, ScreenDefinition screen, WindowAlignmentEnum alignment, bool activate)
        {
            if (screen == null || !Interop.IsWindow(hWnd))
                return;

            Interop.ShowWindow(hWnd, ShowWindowCommands.Restore);
            Interop.GetWindowRect(hWnd, out var rect);
            int width = Math.Min(rect.Width, screen.Width), height = Math.Min(rect.Height, screen.Height);
            int left = screen.Left, top = screen.Top;

            if (alignment.HasFlag(WindowAlignmentEnum.Left))
            {
                width = screen.Width / 2;
                height = screen.Height;
            }
            if (alignment.HasFlag(WindowAlignmentEnum.Center))
                left = screen.Left + (screen.Width - width) / 2;
            if (alignment.HasFlag(WindowAlignmentEnum.Middle))
                top = screen.Top + (screen.Height - height) / 2;

            Interop.SetWindowPos(hWnd, IntPtr.Zero, left, top, width, height, Interop.SWP_NOZORDER);

            if (alignment == WindowAlignmentEnum.Maximized || alignment.HasFlag(WindowAlignmentEnum.VideoConferenceSecondScreen))
                Interop.ShowWindow(hWnd, ShowWindowCommands.Maximize);

            if (activate)
                Interop.SetForegroundWindow(hWnd);
        }

        private static WindowData ToWindowData(IntPtr hWnd, int order)
        {
            if (!Interop.IsWindowVisible(hWnd))
                return null;

            var title = new StringBuilder(512);
            if (GetWindowText(hWnd, title, title.Capacity) == 0)
                return null;

            var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
            GetWindowPlacement(hWnd, ref placement);
            Interop.GetWindowThreadProcessId(hWnd, out int processId);

            Process process = null;
            var executablePath = "";
            try
            {
                process = Process.GetProcessById(processId);
                executablePath = process.MainModule?.FileName ?? "";
            }
            catch (Exception)
            {
                // Processes of other users or elevated ones do not show their path.
            }

            return new WindowData
            {
                Handle = hWnd,
                Title = title.ToString(),
                ProcessId = processId,
                Process = process,
                Order = order,
                State = placement.showCmd,
                ExecutablePath = executablePath
            };
        }
    }
}
