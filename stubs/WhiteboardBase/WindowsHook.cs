// Stand-in for the whiteboard host SDK: the host's hook on top-level windows (an OS service; plain: reports nothing).
using System;

namespace WhiteboardBase
{
    public class WindowsHook : IDisposable
    {
        public event EventHandler<WindowsHookEventArgs> WindowCreated;
        public event EventHandler<WindowsHookEventArgs> WindowActivated;
        public event EventHandler<WindowsHookEventArgs> WindowDestroyed;

        public void Dispose()
        {
        }
    }
}
