// Stand-in for the whiteboard host SDK: the window a WindowsHook event is about.
using System;

namespace WhiteboardBase
{
    public class WindowsHookEventArgs : EventArgs
    {
        public IntPtr Handler { get; set; }
    }
}
