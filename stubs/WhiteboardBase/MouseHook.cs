// Stand-in for the whiteboard host SDK: the host's global mouse hook (an OS service; this one never reports a click).
using System;

namespace WhiteboardBase
{
    public class MouseHook : IDisposable
    {
        public event EventHandler<HookMouseEvent> MouseDown;

        public void Start()
        {
        }

        public void Dispose()
        {
        }
    }
}
