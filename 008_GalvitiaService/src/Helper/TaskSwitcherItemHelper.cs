/*
 * Builds task-switcher entries from the enumerated top-level windows, leaving out this process's
 * windows, the caller's own app windows and windows whose titles contain certain fragments. Each
 * entry carries an icon taken from the window's executable, plus a restore callback and a close
 * callback that point back to Restore and Close. Close sends WM_CLOSE on a worker task and stops
 * waiting after 500 ms. If that does not succeed, it activates the window instead, then reports
 * the result to the caller. Restore activates a window; for a whiteboard executable it first
 * minimises the other visible windows.
 */
using CoreLibraries.Extensions;
using Galvitia.State.Data;
using Galvitia.Service.Data;
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Drawing = System.Drawing;

namespace Galvitia.Service.Helper
{
    public static class TaskSwitcherItemHelper
    {
        private const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Read once when the type initialises; used to skip this process's windows both when
        /// building items and when minimising for the whiteboard.
        /// </summary>
        private static int CurrentProcessId = Process.GetCurrentProcess().Id;

        static ImageSource ImageSourceFromIcon(Drawing.Icon icon)
        {
            // GetHbitmap creates a GDI bitmap handle, which is released with DeleteObject once the
            // WPF BitmapSource has been built from it.
            var hBitmap = icon.ToBitmap().GetHbitmap();
            var retval = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                         hBitmap,
                         IntPtr.Zero,
                         Int32Rect.Empty,
                         BitmapSizeOptions.FromEmptyOptions());

            Interop.DeleteObject(hBitmap);
            return retval;
        }

        /// <summary>
        /// Returns null for filtered windows or when building the item throws, and
        /// BuildTaskbarItems drops those nulls. The title filter is a case-sensitive substring
        /// match.
        /// </summary>
        private static TaskSwitcherItemData TaskbarItemFromWindow(Window ownerWindow, IntPtr ownerWindowHandle, WindowData window, List<IntPtr> appWindowsHandles, Action exitAction = null, Action<IntPtr, bool> onCloseTaskAction = null)
        {
            var excludedTitles = new string[] { "ZPToolBarParentWnd", "meet.google.com", "Meeting Controls", "Video layouts", "VideoFrameWnd", "DesktopWindowXamlSource"};
            if ((appWindowsHandles != null && appWindowsHandles.Contains(window.Handle))
                || excludedTitles.Any(i => window.Title.Contains(i))
                || window.ProcessId == CurrentProcessId)
            {
                return null;
            }

            // Only an existing executable gets an icon and has its path passed to Restore.
            // Otherwise Restore receives "", so the whiteboard branch cannot run for that item.
            if (File.Exists(window.ExecutablePath))
            {
                try
                {
                    var icon = ImageSourceFromIcon(Drawing.Icon.ExtractAssociatedIcon(window.ExecutablePath));
                    
                    return new TaskSwitcherItemData(
                        ownerWindow,
                        ownerWindowHandle,
                        window,
                        icon,
                        window.ExecutablePath,
                        () => { Restore(window.Handle, window.ExecutablePath, exitAction); },
                        () => { Close(window.Handle, onCloseTaskAction); }
                    );
                }
                catch (Exception e)
                {
                    Console.WriteLine($"TaskbarItemFromWindow: {e.Message}");
                }
            }
            else
            {
                try
                {
                    return new TaskSwitcherItemData(
                        ownerWindow,
                        ownerWindowHandle,
                        window,
                        null,
                        window.ExecutablePath,
                        () => { Restore(window.Handle, "", exitAction); },
                        () => { Close(window.Handle, onCloseTaskAction); }
                    );
                }
                catch (Exception e)
                {
                    Console.WriteLine($"TaskbarItemFromWindow: {e.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// The Home entry has no owner window, a zero handle and no close action. Selecting it runs
        /// restoreAction and then exitAction if one is given.
        /// </summary>
        public static TaskSwitcherItemData CreateHomeItem(Action restoreAction, Action exitAction = null)
        {
            try
            {
                var data = new WindowData { Title = LocalizationHelper.GetLocalization("Home") };
                return new TaskSwitcherItemData(null, IntPtr.Zero, data, null, string.Empty, () => { restoreAction.Invoke(); exitAction?.Invoke(); }, null);
            }
            catch (Exception e)
            {
                Console.WriteLine($"CreateHomeItem: {e.Message}");
            }

            return null;
        }

        public static List<TaskSwitcherItemData> BuildTaskbarItems(Window ownerWindow, IntPtr ownerWindowHandle, List<IntPtr> appWindowsHandles, Action exitAction = null, Action<IntPtr, bool> onCloseTaskAction = null)
        {
            // Start by looking for windows
            var items = new List<TaskSwitcherItemData>(
                WindowsHelper.EnumerateWindows()
                .Select(p => TaskbarItemFromWindow(ownerWindow, ownerWindowHandle, p, appWindowsHandles, exitAction, onCloseTaskAction))
                .Where(i => i != null)
            );

            // Only the first item's focus state is computed, and only when app window handles are
            // supplied.
            if (appWindowsHandles != null && items.Any())
            {
                var first = items.First();
                first.IsFocused = WindowsHelper.IsWindowFocused(first.Window.Handle, appWindowsHandles);
            }

            return items;
        }

        /// <summary>
        /// Because this is async void, callers cannot await it; the outcome reaches them only
        /// through onCloseTaskAction.
        /// </summary>
        public static async void Close(IntPtr handle, Action<IntPtr, bool> onCloseTaskAction = null)
        {
            var success = false;
            // Any exception from the send or from the timeout wait leaves success false.
            try
            {
                // define 500 ms timeout because WM_CLOSE doesnot have a timeout return
                // https://stackoverflow.com/questions/16257455/c-sharp-how-to-send-wm-close-message-to-another-application
                success = await Task.Run<bool>(() =>
                {
                    // SendMessage blocks until the target handles the message. Running it on a
                    // worker task lets the 500 ms timeout stop the wait.
                    Interop.SendMessageM(handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    return true;
                }).WithTimeout(TimeSpan.FromMilliseconds(500));
            }
            catch(Exception e) { /* in case the app likes the message, but closing will fail */ }

            // if WM_CLOSE fails or task close fails, activate the task
            if (!success) Interop.ActivateWindow(handle);

            // Passes the handle and whether WM_CLOSE completed in time; this runs after the
            // fallback activation.
            onCloseTaskAction?.Invoke(handle, success);
        }

        public static void Restore(IntPtr handle, string executablePath = "", Action exitAction = null)
        {
            if (executablePath.EndsWith("whiteboard.exe", StringComparison.OrdinalIgnoreCase))
            {
                // whiteboard should hide all non-galvitia none-base apps on start up, to get a clean whiteboard overlay (e.g. Zoom, Teams)
                var windows = WindowsHelper.EnumerateWindows();
                foreach (var w in windows)
                {
                    // Skips windows that belong to this process, windows already minimised, other
                    // whiteboard windows, and windows titled ZPToolBarParentWnd in any letter
                    // case.
                    if (w.ProcessId != CurrentProcessId 
                        && w.State != ShowWindowCommands.SW_SHOWMINIMIZED 
                        && !w.ExecutablePath.EndsWith("whiteboard.exe", StringComparison.OrdinalIgnoreCase) 
                        && !"ZPToolBarParentWnd".Equals(w.Title, StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        Interop.ShowWindow(w.Handle, ShowWindowCommands.SW_FORCEMINIMIZE);
                    }
                }
            }

            // Runs after any minimising, so the target window is activated last, and only then is
            // exitAction called.
            Interop.ActivateWindow(handle);
            if (exitAction != null) exitAction();
        }
    }
}
