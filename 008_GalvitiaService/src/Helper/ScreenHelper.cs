using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Galvitia.Service.Data;
using Galvitia.State.Enum;
using Microsoft.Win32;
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

        private const uint EDD_GET_DEVICE_INTERFACE_NAME = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        /// <summary>
        /// One definition per display in the system's order, with the model, size and touch input
        /// Windows reports for its monitor; the types follow <see cref="AssignScreenTypes"/>.
        /// </summary>
        public static List<ScreenDefinition> EnumScreenDefinitions()
        {
            var monitors = GetMonitorsIdentification();
            var touchMonitors = GetTouchMonitorPaths();
            var screens = Forms.Screen.AllScreens.Select((screen, index) =>
            {
                var monitor = MonitorFromPoint(new POINT(screen.Bounds.Left, screen.Bounds.Top), MONITOR_DEFAULTTONEAREST);
                var ratio = GetScale(monitor);
                var devicePath = GetMonitorDevicePath(screen.DeviceName);
                var instance = monitors.FirstOrDefault(m => devicePath != null && m.Key.StartsWith(ToInstanceName(devicePath) + "_", StringComparison.OrdinalIgnoreCase)).Value;
                return new ScreenDefinition
                {
                    DeviceName = screen.DeviceName,
                    IsPrimary = screen.Primary,
                    Left = screen.Bounds.Left,
                    Top = screen.Bounds.Top,
                    Width = screen.Bounds.Width,
                    Height = screen.Bounds.Height,
                    // From 1: the share commands read 0 as "no screen chosen".
                    Index = index + 1,
                    MonitorHandle = monitor,
                    Ratio = new System.Windows.Point(ratio, ratio),
                    Model = instance?.Item1,
                    PhysicalSizeInInches = instance?.Item2,
                    IsTouchscreen = devicePath != null && touchMonitors.Contains(devicePath, StringComparer.OrdinalIgnoreCase)
                };
            }).ToList();

            var mainRatio = screens.FirstOrDefault(s => s.IsPrimary)?.Ratio ?? new System.Windows.Point(1, 1);
            screens.ForEach(s => s.MainRatio = mainRatio);
            AssignScreenTypes(screens);
            return screens;
        }

        /// <summary>
        /// The primary display is the Main screen; the first other touch display small enough for a
        /// console (<see cref="ScreenDefinition.HasConsoleInches"/>) is the Console screen; the rest
        /// are Extended, until the settings assign them.
        /// </summary>
        internal static void AssignScreenTypes(List<ScreenDefinition> screens)
        {
            var console = screens.FirstOrDefault(s => !s.IsPrimary && s.IsTouchscreen && s.HasConsoleInches);
            screens.ForEach(s => s.ScreenType = s.IsPrimary ? ScreenDefinitionType.Main : s == console ? ScreenDefinitionType.Console : ScreenDefinitionType.Extended);
        }

        /// <summary>
        /// The monitor's device interface path (\\?\DISPLAY#model#instance#{class}) of a display.
        /// </summary>
        private static string GetMonitorDevicePath(string displayDeviceName)
        {
            var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
            return EnumDisplayDevices(displayDeviceName, 0, ref device, EDD_GET_DEVICE_INTERFACE_NAME) ? device.DeviceID : null;
        }

        /// <summary>
        /// A device interface path as the device instance name WMI keys monitors by (DISPLAY\model\instance).
        /// </summary>
        private static string ToInstanceName(string devicePath)
        {
            var parts = devicePath.Split('#');
            return parts.Length >= 3 ? $"DISPLAY\\{parts[1]}\\{parts[2]}" : devicePath;
        }

        /// <summary>
        /// Each monitor's EDID name and diagonal in inches, by WMI instance name.
        /// </summary>
        private static Dictionary<string, Tuple<string, int?>> GetMonitorsIdentification()
        {
            var monitors = new Dictionary<string, Tuple<string, int?>>();
            try
            {
                var sizes = new Dictionary<string, int?>();
                using (var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT InstanceName, MaxHorizontalImageSize, MaxVerticalImageSize FROM WmiMonitorBasicDisplayParams"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        double width = Convert.ToByte(item["MaxHorizontalImageSize"]), height = Convert.ToByte(item["MaxVerticalImageSize"]);
                        sizes[(string)item["InstanceName"]] = width > 0 && height > 0 ? (int?)Math.Round(Math.Sqrt(width * width + height * height) / 2.54) : null;
                    }
                }
                using (var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT InstanceName, UserFriendlyName FROM WmiMonitorID"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        var name = new string(((ushort[])item["UserFriendlyName"] ?? new ushort[0]).TakeWhile(c => c != 0).Select(c => (char)c).ToArray());
                        var instanceName = (string)item["InstanceName"];
                        monitors[instanceName] = Tuple.Create(name, sizes.TryGetValue(instanceName, out var size) ? size : null);
                    }
                }
            }
            catch (Exception)
            {
                // Without WMI's monitor classes the screens keep no model or size.
            }

            return monitors;
        }

        /// <summary>
        /// The device paths of the monitors Windows has mapped a touch digitizer to (Tablet PC settings).
        /// </summary>
        private static List<string> GetTouchMonitorPaths()
        {
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Wisp\Pen\Digimon"))
            {
                return key?.GetValueNames().Select(n => key.GetValue(n) as string).Where(p => p != null).ToList() ?? new List<string>();
            }
        }

        /// <summary>
        /// A PNG screenshot of every display, as JSON of display index (from 1, as <see cref="ScreenDefinition.Index"/>) to base64.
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
                    screenshots[index + 1] = Convert.ToBase64String(stream.ToArray());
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
