using System.Windows;
using System.Windows.Input;
using CoreLibraries.Input;

namespace GalbeLix.ArtefactEx
{
    /// <summary>
    /// Raises a window's left mouse button as touch input through a primary NativePointerDevice,
    /// so views driven by touch (panning, manipulation) follow the mouse too.
    /// </summary>
    public static class MousePointerDevice
    {
        public static void RegisterEvents(Window window)
        {
            var device = new NativePointerDevice(0, PointerType.Mouse, true, false);

            window.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // Real touch and pen input already arrives as touch.
                if (e.StylusDevice == null)
                {
                    device.RaisePointerDown(PresentationSource.FromVisual(window), e.GetPosition(window));
                }
            };
            window.PreviewMouseMove += (s, e) => device.RaisePointerMove(e.GetPosition(window));
            window.PreviewMouseLeftButtonUp += (s, e) => device.RaisePointerUp();
        }
    }
}
