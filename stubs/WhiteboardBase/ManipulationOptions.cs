// Stand-in for the whiteboard host SDK: the options of a manipulated element, which are CoreLibraries.Controls'
// ManipulationOptions under the host's names. BoundingRect is kept, not applied: CoreLibraries bounds by the parent panel.
using System.Windows;

namespace WhiteboardBase
{
    public class ManipulationOptions : CoreLibraries.Controls.ManipulationOptions
    {
        public bool LimitDragInBounding
        {
            get => LimitDragInBounds;
            set => LimitDragInBounds = value;
        }

        public Rect BoundingRect { get; set; }
    }
}
