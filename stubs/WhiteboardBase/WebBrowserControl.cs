// Stand-in for the whiteboard host SDK: the host's embedded browser start-up (a renderer; plain).
namespace WhiteboardBase
{
    public static class WebBrowserControl
    {
        public static void Initialize()
        {
        }
    }
}
