// Stand-in for CefSharp's browser interfaces, the loading-state event arguments and GetSourceAsync. A plain stand-in for
// the Chromium renderer: a page it never renders has an empty source.
using System;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IBrowser
    {
        IFrame MainFrame { get; }
    }

    public interface IFrame
    {
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
    }

    public interface IWebBrowser
    {
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public IBrowser Browser { get; }

        public bool IsLoading { get; }
    }

    public static class WebBrowserExtensions
    {
        public static Task<string> GetSourceAsync(this IWebBrowser browser) => Task.FromResult(string.Empty);
    }
}
