// Stand-in for the whiteboard host SDK: the host's list box control.
using System.Windows.Controls;

namespace WhiteboardBase
{
    public class ListBoxEx : ListBox
    {
    }
}
