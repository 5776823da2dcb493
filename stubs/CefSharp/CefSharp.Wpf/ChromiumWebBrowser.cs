// Stand-in for CefSharp.Wpf's ChromiumWebBrowser. A plain stand-in for the Chromium renderer: an empty WPF control that
// keeps the address it is given and renders nothing.
using System;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public string Address { get; set; }

        public IContextMenuHandler MenuHandler { get; set; }

        public void Load(string url) => Address = url;
    }
}
