using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Program.Tests
{
    /// <summary>
    /// A loopback HTTP server answering each request with what the test's function returns (status, body).
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }

        public LoopbackServer(Func<HttpListenerRequest, string, (int, string)> answer)
        {
            // The port is released before the listener takes it, so another process could claim it
            // in between.
            var port = FreePort();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Requests are served one at a time on a background task until the listener closes.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once the listener is closed, which ends the loop.
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    // The request body is read in full before the answer function sees it.
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    var (status, text) = answer(context.Request, body);
                    var bytes = Encoding.UTF8.GetBytes(text);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. Stopping frees it for the caller.
            var socket = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();
    }
}
