using Galvitia.State;
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galvitia.VC.LocalServer
{
    /// <summary>
    /// Local HTTP listener that receives the OAuth redirect (http://localhost:{port}/...?code=...)
    /// from the user's browser and hands the authorization code to the sign-in waiting for it.
    /// One instance is shared by the Zoom, Webex, Microsoft and Google managers.
    /// </summary>
    public class OAuthProvider : IDisposable
    {
        public static OAuthProvider Default { get; } = new OAuthProvider();

        private readonly object _lock = new object();
        private HttpListener _listener;
        private LocalizationLanguageState _translations;
        private TaskCompletionSource<bool> _callback = new TaskCompletionSource<bool>();
        private string _code;

        /// <summary>
        /// Starts listening on the port; a second call while it listens only takes the new
        /// translations, since several managers start the same listener.
        /// </summary>
        public void Start(int port, LocalizationLanguageState translations)
        {
            lock (_lock)
            {
                _translations = translations;
                if (_listener != null)
                {
                    return;
                }

                var listener = new HttpListener();
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                _listener = listener;
                Task.Run(() => ListenAsync(listener));
            }
        }

        /// <summary>
        /// Waits for the next redirect carrying a code: true when it came, false after the timeout.
        /// A code received before this call is dropped.
        /// </summary>
        public async Task<bool> WaitCallback(int timeoutInSeconds, CancellationToken cancellation = default)
        {
            TaskCompletionSource<bool> callback;
            lock (_lock)
            {
                _code = null;
                callback = _callback = new TaskCompletionSource<bool>();
            }

            var timeout = Task.Delay(TimeSpan.FromSeconds(timeoutInSeconds), cancellation);
            if (await Task.WhenAny(callback.Task, timeout) == timeout)
            {
                // Throws when the wait was cancelled rather than timed out.
                await timeout;
                return false;
            }
            return true;
        }

        public string GetUserAuthorizationCode()
        {
            lock (_lock)
            {
                return _code;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _listener?.Close();
                _listener = null;
            }
        }

        private async Task ListenAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // The listener was closed by Dispose.
                    return;
                }

                var code = context.Request.QueryString["code"];
                var message = code != null
                    ? Translate("OAuthAuthorizationReceived", "Authorization received. You may now close this window.")
                    : Translate("OAuthAuthorizationFailed", "No authorization was received. Please try again.");
                var buffer = Encoding.UTF8.GetBytes("<html><body><p>" + WebUtility.HtmlEncode(message) + "</p></body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.OutputStream.Close();

                if (code != null)
                {
                    lock (_lock)
                    {
                        _code = code;
                        _callback.TrySetResult(true);
                    }
                }
            }
        }

        private string Translate(string key, string fallback)
        {
            var translations = _translations?.Translations;
            return translations != null && translations.TryGetValue(key, out var text) ? text : fallback;
        }
    }
}
