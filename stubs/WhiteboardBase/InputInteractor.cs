// Stand-in for the whiteboard host SDK: mouse and key injection into the OS (plain: nothing is injected).
namespace WhiteboardBase
{
    public static class InputInteractor
    {
        public static void SendMouseIncremental(double x, double y, bool leftButton, bool rightButton)
        {
        }

        public static void SendAbsoluteMouse(double x, double y, bool leftButton, bool rightButton)
        {
        }

        public static void SendMouseScroll(int x, int y)
        {
        }

        public static void SendMouseZoom(int delta)
        {
        }

        public static void SendKey(string key, bool shift, bool control, bool alt, bool win)
        {
        }
    }
}
