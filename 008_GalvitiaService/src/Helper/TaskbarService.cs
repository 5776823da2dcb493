using System;
using Galvitia.State.Enum;

namespace Galvitia.Service.Helper
{
    /// <summary>
    /// The Windows taskbar on every display.
    /// </summary>
    public class TaskbarService
    {
        public static TaskbarService Default { get; } = new TaskbarService();

        /// <summary>
        /// Shows or hides the primary taskbar and the taskbars of the other displays.
        /// </summary>
        public void SetVisibility(bool visible)
        {
            var command = visible ? ShowWindowCommands.Show : ShowWindowCommands.Hide;

            Interop.ShowWindow(Interop.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null), command);

            IntPtr secondary = IntPtr.Zero;
            while ((secondary = Interop.FindWindowEx(IntPtr.Zero, secondary, "Shell_SecondaryTrayWnd", null)) != IntPtr.Zero)
            {
                Interop.ShowWindow(secondary, command);
            }
        }
    }
}
