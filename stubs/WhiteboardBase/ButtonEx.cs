// Stand-in for the whiteboard host SDK: the host's button control.
using System.Windows.Controls;

namespace WhiteboardBase
{
    public class ButtonEx : Button
    {
    }
}
