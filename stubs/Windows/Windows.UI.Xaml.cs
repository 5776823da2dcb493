// Stand-in for WinRT Windows.UI.Xaml: the UWP CaptureElement that PeldaLix hosts in a WindowsXamlHost. A plain stand-in
// for the UWP renderer: it holds its capture source and shows nothing.
using Windows.Media.Capture;
using Windows.UI.Xaml.Input;

namespace Windows.UI.Xaml
{
    public class UIElement
    {
        public event DoubleTappedEventHandler DoubleTapped;
    }
}

namespace Windows.UI.Xaml.Input
{
    public delegate void DoubleTappedEventHandler(object sender, DoubleTappedRoutedEventArgs e);

    public sealed class DoubleTappedRoutedEventArgs
    {
    }
}

namespace Windows.UI.Xaml.Controls
{
    public sealed class CaptureElement : UIElement
    {
        public MediaCapture Source { get; set; }
    }
}
