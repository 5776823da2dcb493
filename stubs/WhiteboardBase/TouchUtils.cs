// Stand-in for the whiteboard host SDK: the host's touch helpers (plain: the mouse is used as it is).
using System.Windows;

namespace WhiteboardBase
{
    public static class TouchUtils
    {
        public static MousePointerDevice MousePointerDevice { get; } = new MousePointerDevice();
    }

    public class MousePointerDevice
    {
        public void RegisterEvents(Window window)
        {
        }
    }
}
