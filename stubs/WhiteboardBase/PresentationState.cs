// Stand-in for the whiteboard host SDK: the state of a presented document.
namespace WhiteboardBase
{
    public enum PresentationState
    {
        None,
        Started,
        Activated,
        Deactivated,
        Disposed,
        Suspended,
        Resumed,
        Error
    }
}
