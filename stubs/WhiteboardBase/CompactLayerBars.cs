// Stand-in for the whiteboard host SDK: the host's compact toolbar.
using System.Windows.Controls;

namespace WhiteboardBase
{
    public class CompactLayerBars : UserControl
    {
    }
}
