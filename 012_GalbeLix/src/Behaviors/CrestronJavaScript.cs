namespace GalbeLix.Behaviors
{
    using CefSharp;

    using Newtonsoft.Json;

    /// <summary>
    /// Signs in to the Crestron panel page: fills the page's login form with the configured
    /// credentials and submits it.
    /// </summary>
    public class CrestronJavaScript
    {
        /// <summary>
        /// True once the login form was found and submitted.
        /// </summary>
        public bool Executed { get; private set; }

        /// <summary>
        /// Submits the login form of the page whose source is given; a page without a password
        /// field is left alone.
        /// </summary>
        /// <param name="html">Source of the loaded page.</param>
        /// <param name="browser">Browser showing the page.</param>
        /// <param name="user">User name.</param>
        /// <param name="pwd">Password.</param>
        public void Execute(string html, IBrowser browser, string user, string pwd)
        {
            if (string.IsNullOrEmpty(html) || !html.ToLowerInvariant().Contains("type=\"password\""))
            {
                return;
            }

            string script = "var p = document.querySelector('input[type=password]');"
                            + "var u = document.querySelector('input[type=text], input[type=email], input:not([type])');"
                            + $"if (u) u.value = {JsonConvert.ToString(user)};"
                            + $"p.value = {JsonConvert.ToString(pwd)};"
                            + "(p.form || document.forms[0]).submit();";

            browser.MainFrame.ExecuteJavaScriptAsync(script);
            Executed = true;
        }
    }
}
