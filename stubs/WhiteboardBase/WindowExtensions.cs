// Stand-in for the whiteboard host SDK: the window's DPI factor, as Galvitia.Service.Helper.Extensions computes it.
using System.Windows;

namespace WhiteboardBase
{
    public static class WindowExtensions
    {
        public static double GetDpiFactor(this Window window)
        {
            var source = PresentationSource.FromVisual(window);
            return source != null ? 1.0 / source.CompositionTarget.TransformToDevice.M11 : (SystemParameters.PrimaryScreenHeight / System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height);
        }
    }
}
