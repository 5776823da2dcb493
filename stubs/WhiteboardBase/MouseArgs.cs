// Stand-in for the whiteboard host SDK: a mouse position sent by a Pod client.
namespace WhiteboardBase
{
    public class MouseArgs
    {
        public double X { get; set; }

        public double Y { get; set; }
    }
}
