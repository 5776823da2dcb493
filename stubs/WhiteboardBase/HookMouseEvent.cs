// Stand-in for the whiteboard host SDK: a click seen by the global mouse hook.
using System;

namespace WhiteboardBase
{
    public class HookMouseEvent : EventArgs
    {
        public int X { get; set; }

        public int Y { get; set; }
    }
}
