namespace GalbeLix.Behaviors
{
    using System.Windows;

    using CefSharp;

    /// <summary>
    /// Removes web context menu.
    /// </summary>
    public class CefCustomMenuHandler : IContextMenuHandler
    {
        /// <summary>
        /// Runs custom contex menu.
        /// </summary>
        /// <param name="browserControl">Web browser control.</param>
        /// <param name="browser">Browser.</param>
        /// <param name="frame">Working frame.</param>
        /// <param name="parameters">Context menu parameters.</param>
        /// <param name="model">Menu model.</param>
        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Leaving the model empty means CEF has no items to show, so right-clicking the page
            // opens no menu.
            model.Clear();
        }

        /// <summary>
        /// Runs custom contex menu.
        /// </summary>
        /// <param name="browserControl">Web browser control.</param>
        /// <param name="browser">Browser.</param>
        /// <param name="frame">Working frame.</param>
        /// <param name="parameters">Context menu parameters.</param>
        /// <param name="commandId">Command constant.</param>
        /// <param name="eventFlags">Event flags.</param>
        /// <returns>False.</returns>
        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            // Returning false leaves command handling to CEF; with the menu cleared, no command
            // can be picked anyway.
            return false;
        }

        /// <summary>
        /// Context menu dismissed event.
        /// </summary>
        /// <param name="browserControl">Web browser control.</param>
        /// <param name="browser">Browser.</param>
        /// <param name="frame">Working frame.</param>
        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        /// <summary>
        /// Runs custom contex menu.
        /// </summary>
        /// <param name="chromiumWebBrowser">Chromium browser.</param>
        /// <param name="browser">Browser.</param>
        /// <param name="frame">Working frame.</param>
        /// <param name="parameters">Context menu parameters.</param>
        /// <param name="model">Menu model.</param>
        /// <param name="callback">Callback.</param>
        /// <returns>False, so the default handling applies.</returns>
        public bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // Returning false lets CEF show its own menu, which is empty because
            // OnBeforeContextMenu cleared the model.
            return false;
        }
    }
}
