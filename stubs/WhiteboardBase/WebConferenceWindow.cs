// Stand-in for the whiteboard host SDK: the host's web conference window.
namespace WhiteboardBase
{
    public class WebConferenceWindow : BaseWindow
    {
        public static void Clear()
        {
        }
    }
}
