// Stand-in for the whiteboard host SDK: the options of a manipulated element.
using System.Windows;
using System.Windows.Input;

namespace WhiteboardBase
{
    public class ManipulationOptions
    {
        public ManipulationModes ManipulationModes { get; set; }

        public bool LimitDragInBounding { get; set; }

        public BoundingMode BoundingMode { get; set; }

        public Rect BoundingRect { get; set; }
    }
}
