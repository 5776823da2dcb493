/*
 * Carries the payload of the direct BoundsChanged routed event raised by ControlUtils: the
 * element's bounds, its clip parent, and that parent's bounds, which stay a zero Rect with a null
 * ClipParent when no parent was found.
 */
using System.Windows;
using CoreLibraries.Common;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
    public delegate void BoundsChangedEventHandler(object sender, BoundsChangedEventArgs e);

    public class BoundsChangedEventArgs : RoutedEventArgs
    {
        public FrameworkElement ClipParent { get; set; }
        public Rect ClipParentBounds { get; set; }
        public Rect Bounds { get; set; }


        public BoundsChangedEventArgs()
        {

        }

        public BoundsChangedEventArgs(RoutedEvent routedEvent, Rect bounds, Rect clipParentBounds, FrameworkElement clipParent) : base(routedEvent)
        {
            this.Bounds = bounds;
            this.ClipParentBounds = clipParentBounds;
            this.ClipParent = clipParent;
        }
    }
}
