// Stand-in for the whiteboard host SDK: the host's message dialog.
using System.Windows;

namespace WhiteboardBase
{
    public static class PromptDialog
    {
        public static void ShowAlert(Window owner, string message)
        {
            MessageBox.Show(message);
        }
    }
}
