using System.Windows;

namespace CoreLibraries.Controls
{
    /// <summary>
    /// Window with the pointer settings PopupEx reads and switches while open.
    /// </summary>
    public class WindowEx : Window
    {
        public bool PromoteMouseInTouch { get; set; }

        public bool EnablePointerSupport { get; set; }
    }
}
