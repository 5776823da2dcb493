// Stand-in for the whiteboard host SDK: marks a window the host does not move.
namespace WhiteboardBase
{
    public interface IFixedWindow
    {
    }
}
