// Stand-in for Microsoft.Toolkit.Wpf.UI.XamlHost's WindowsXamlHost, the WPF element that shows a UWP element. A plain
// stand-in for the UWP renderer: it holds its child and draws nothing.
using System.Windows;

namespace Microsoft.Toolkit.Wpf.UI.XamlHost
{
    public class WindowsXamlHost : FrameworkElement
    {
        public global::Windows.UI.Xaml.UIElement Child { get; set; }
    }
}
