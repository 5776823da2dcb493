// Stand-in for the whiteboard host SDK: marks a window the host keeps active.
namespace WhiteboardBase
{
    public interface IAlwaysActiveWindow
    {
    }
}
