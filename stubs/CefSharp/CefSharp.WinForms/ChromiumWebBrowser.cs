// Stand-in for CefSharp.WinForms' ChromiumWebBrowser. A plain stand-in for the Chromium renderer: an empty WinForms
// control that renders nothing and counts as initialized once its window exists.
using System;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public ChromiumWebBrowser(string address)
        {
        }

        public event EventHandler IsBrowserInitializedChanged;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
