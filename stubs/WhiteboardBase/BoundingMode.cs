// Stand-in for the whiteboard host SDK: how a manipulated element is bounded.
namespace WhiteboardBase
{
    public enum BoundingMode
    {
        None,
        InsideBoundaries
    }
}
