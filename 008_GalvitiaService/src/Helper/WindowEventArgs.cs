using System;

namespace Galvitia.Service.Helper
{
    /// <summary>
    /// The window an event of <see cref="WindowsHook"/> is about.
    /// </summary>
    public class WindowEventArgs : EventArgs
    {
        public WindowEventArgs(IntPtr handler)
        {
            Handler = handler;
        }

        public IntPtr Handler { get; }
    }
}
