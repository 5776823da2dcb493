// Stand-in for the whiteboard host SDK: the host's base window (load/unload hooks and the window handle).
using System;
using System.Windows;
using System.Windows.Interop;

namespace WhiteboardBase
{
    public class BaseWindow : Window
    {
        public BaseWindow() : this(false)
        {
        }

        public BaseWindow(bool isToolWindow)
        {
            Loaded += (s, e) => OnLoaded();
            Unloaded += (s, e) => OnUnloaded();
        }

        public IntPtr Handle => new WindowInteropHelper(this).EnsureHandle();

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            OnInitialized();
        }

        protected virtual void OnInitialized()
        {
        }

        protected virtual void OnLoaded()
        {
        }

        protected virtual void OnUnloaded()
        {
        }
    }
}
