// Stand-in for the whiteboard host SDK: the window's DPI factor, which is Galvitia.Service.Helper.Extensions.GetDpiFactor.
using System.Windows;

namespace WhiteboardBase
{
    public static class WindowExtensions
    {
        public static double GetDpiFactor(this Window window) => Galvitia.Service.Helper.Extensions.GetDpiFactor(window);
    }
}
