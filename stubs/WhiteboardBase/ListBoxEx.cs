// Stand-in for the whiteboard host SDK: the host's list box control, which is CoreLibraries.Controls.ListBoxEx.
namespace WhiteboardBase
{
    public class ListBoxEx : CoreLibraries.Controls.ListBoxEx
    {
    }
}
