using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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
