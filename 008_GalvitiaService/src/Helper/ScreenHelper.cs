using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Galvitia.Service.Data;
using Galvitia.State.Enum;
using Newtonsoft.Json;
using Forms = System.Windows.Forms;

namespace Galvitia.Service.Helper
{
    /// <summary>
    /// The displays attached to the room computer.
    /// </summary>
    public static class ScreenHelper
    {
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const int WM_WINDOWPOSCHANGING = 0x0046;
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);

        /// <summary>
        /// Flags of SetWindowPos and of <see cref="WINDOWPOS"/>.
        /// </summary>
        [Flags]
        public enum SetWindowPosFlags : uint
        {
            SWP_NOSIZE = 0x0001,
            SWP_NOMOVE = 0x0002,
            SWP_NOZORDER = 0x0004,
            SWP_NOACTIVATE = 0x0010
        }

        /// <summary>
        /// What WM_WINDOWPOSCHANGING and WM_WINDOWPOSCHANGED carry in lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPOS
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public SetWindowPosFlags flags;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// One definition per display in the system's order; the primary display is the Main screen,
        /// the others Extended, until the settings assign them.
        /// </summary>
        public static List<ScreenDefinition> EnumScreenDefinitions()
        {
            var screens = Forms.Screen.AllScreens.Select((screen, index) =>
            {
                var monitor = MonitorFromPoint(new POINT(screen.Bounds.Left, screen.Bounds.Top), MONITOR_DEFAULTTONEAREST);
                var ratio = GetScale(monitor);
                return new ScreenDefinition
                {
                    DeviceName = screen.DeviceName,
                    IsPrimary = screen.Primary,
                    Left = screen.Bounds.Left,
                    Top = screen.Bounds.Top,
                    Width = screen.Bounds.Width,
                    Height = screen.Bounds.Height,
                    ScreenType = screen.Primary ? ScreenDefinitionType.Main : ScreenDefinitionType.Extended,
                    Index = index,
                    MonitorHandle = monitor,
                    Ratio = new System.Windows.Point(ratio, ratio)
                };
            }).ToList();

            var mainRatio = screens.FirstOrDefault(s => s.IsPrimary)?.Ratio ?? new System.Windows.Point(1, 1);
            screens.ForEach(s => s.MainRatio = mainRatio);
            return screens;
        }

        /// <summary>
        /// A PNG screenshot of every display, as JSON of display index to base64.
        /// </summary>
        public static string TakeMonitorsScreenshotsAsBase64External()
        {
            var screenshots = new Dictionary<int, string>();
            var screens = Forms.Screen.AllScreens;
            for (var index = 0; index < screens.Length; index++)
            {
                var bounds = screens[index].Bounds;
                using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
                using (var graphics = Graphics.FromImage(bitmap))
                using (var stream = new MemoryStream())
                {
                    graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
                    bitmap.Save(stream, ImageFormat.Png);
                    screenshots[index] = Convert.ToBase64String(stream.ToArray());
                }
            }

            return JsonConvert.SerializeObject(screenshots);
        }

        /// <summary>
        /// Covers the screen with the window (device pixels, so clones without a MainRatio work too),
        /// shows or hides it as the screen says, and keeps it below every other window: each z-order
        /// change the window goes through becomes a move to the bottom.
        /// </summary>
        public static void SetupBottomMostAndMoveToScreen(Window window, ScreenDefinition screen)
        {
            window.WindowState = WindowState.Normal;
            window.Visibility = screen.Visible ? Visibility.Visible : Visibility.Collapsed;

            var handle = new WindowInteropHelper(window).EnsureHandle();
            var source = HwndSource.FromHwnd(handle);
            source.RemoveHook(BottomMostHook);
            source.AddHook(BottomMostHook);

            Interop.SetWindowPos(handle, HWND_BOTTOM, screen.Left, screen.Top, screen.Width, screen.Height, (uint)SetWindowPosFlags.SWP_NOACTIVATE);
        }

        private static IntPtr BottomMostHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_WINDOWPOSCHANGING)
            {
                var pos = Marshal.PtrToStructure<WINDOWPOS>(lParam);
                pos.hwndInsertAfter = HWND_BOTTOM;
                pos.flags &= ~SetWindowPosFlags.SWP_NOZORDER;
                Marshal.StructureToPtr(pos, lParam, false);
            }

            return IntPtr.Zero;
        }

        private static double GetScale(IntPtr monitor)
        {
            try
            {
                if (GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0)
                    return dpiX / 96.0;
            }
            catch (Exception)
            {
                // Before Windows 8.1 there is no per-monitor DPI.
            }

            return 1;
        }
    }
}
