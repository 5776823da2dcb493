// Stand-in for the whiteboard host SDK: the touch manipulation of elements, which is CoreLibraries.Controls.ManipulationUtils;
// the host's manipulation data is its Transformation2D.
using System.Windows;
using CoreLibraries.Controls;

namespace WhiteboardBase
{
    public class ManipulationUtils : CoreLibraries.Controls.ManipulationUtils
    {
        public static void SetManipulationData(UIElement element, Transformation2D data) => SetTransformation2D(element, data);
    }
}
