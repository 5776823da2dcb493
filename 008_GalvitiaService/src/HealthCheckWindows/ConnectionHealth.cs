/*
 * Probes the machine's network state for the health report: whether Windows reports internet
 * access, whether fixed HTTPS endpoints answer, whether named processes run, and whether given
 * local ports can be bound or already have listeners. Port probes bind a socket themselves, so
 * "open" means free for this process to take. The Listening checks instead ask the OS for ports
 * already held. Results are booleans, except that the grouped port check throws when any group
 * fails.
 */
using System.Linq;
using System.Windows;
using Windows.Networking.Connectivity;
using System.Net;
using System.Net.Sockets;
using System;
using System.IO.Ports;
using System.Management;
using NamedPipeWrapper;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace HealthCheckWindows
{
    public static class ConnectionHealth
    {
        public static bool HasInternetConnection
        {
            get
            {
                var profile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
                // Only the full InternetAccess level counts; local-only access, constrained access
                // or no profile at all give false.
                return profile != null && profile.GetNetworkConnectivityLevel() >= NetworkConnectivityLevel.InternetAccess;
            }
        }

        public static bool HasAirServerConnection => CheckWebConnection("https://activation.airserver.com/");

        public static bool HasVelvevoConnection => CheckWebConnection("https://api.license-host.example/rest/V1/oem/license/check");

        public static bool CheckAirServerPorts()
        {
            // Each group is checked in turn, and every failed group adds one message. All stops at
            // the first port that fails, so later ports of that group are not probed. When every
            // UDP probe passes this takes about 8 seconds, since each one sleeps for a second.
            var errors = new List<string>();

            // TCP: Airplay
            if (!new[] { 5000, 5001, 7000, 49152 }.Select(CheckTcpPortOpen).All(p => p))
                errors.Add("Airplay TCP error");

            // UDP: Airplay
            if (!new[] { 6010, 6011, 6012 }.Select(CheckUdpPortOpen).All(p => p))
                errors.Add("Airplay UDP error");

            // UDP: Miracast
            if (!CheckUdpPortOpen(51563))
                errors.Add("Miracast UDP error");

            // TCP: Google Cast
            if (!new[] { 80, 443, 8008, 8009 }.Select(CheckTcpPortOpen).All(p => p))
                errors.Add("Google Cast TCP error");

            // UDP : Google Cast
            if (!new[] { 53, 123, 1900 }.Select(CheckUdpPortOpen).All(p => p))
                errors.Add("Google Cast UDP error");

            // UDP: Apple Bonjour
            if (!CheckUdpPortOpen(5353))
                errors.Add("Apple Bonjour UDP error");

            // Failure is reported only by throwing, never by returning false; the group names
            // arrive as the inner exceptions' messages.
            if (errors.Any())
                throw new AggregateException(errors.Select(e => new Exception(e)));

            return true;
        }

        /// <summary>
        /// Process names are matched without the ".exe" extension, and one running instance is
        /// enough.
        /// </summary>
        public static bool HasAirServerRunning => Process.GetProcessesByName("AirServer").Any();


        /// <summary>
        /// True when the port is free to bind, which is the opposite of HasWhiteboardListening,
        /// true when some process already listens on it.
        /// </summary>
        public static bool HasWhiteboardPortOpen(int port = 8034) => CheckTcpPortOpen(port);

        public static bool HasWhiteboardListening(int port = 8034) => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(t => t.Port == port);

        public static bool HasPodDiscoveryPortOpen(int port = 8035) => CheckUdpPortOpen(port);

        public static bool HasPodDiscoveryListening(int port = 8035) => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(p => p.Port == port);

        public static bool HasTcpPortOpen(int port) => CheckTcpPortOpen(port);

        public static bool HasUdpPortOpen(int port) => CheckUdpPortOpen(port);

        public static bool HasLocalServerRunning => Process.GetProcessesByName("LocalServer").Any();

        /// <summary>
        /// Binds and listens on loopback; a port already taken makes Bind throw, giving false.
        /// Disposing the socket frees the port right after the check.
        /// </summary>
        private static bool CheckTcpPortOpen(int port)
        {
            using (var server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    server.Bind(new IPEndPoint(IPAddress.Loopback, port));
                    server.Listen(1);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        private static bool CheckUdpPortOpen(int port)
        {
            try
            {
                // Binding fails if another socket holds the port, which ends in false through the
                // catch.
                var server = new UdpClient(port);
                var tcs = new TaskCompletionSource<bool>();
                // The receive callback completes tcs with true only if the text is exactly the
                // UTF-16 string sent below, so a stray datagram on the port gives false.
                server.BeginReceive(result =>
                {
                    var endPoint = (IPEndPoint)null;
                    var message = server.EndReceive(result, ref endPoint);
                    var text = System.Text.Encoding.Unicode.GetString(message);
                    server.Close();

                    tcs.SetResult(text == $"test-udp-{port}");
                }, null);

                using (var client = new UdpClient())
                {
                    var data = System.Text.Encoding.Unicode.GetBytes($"test-udp-{port}");
                    client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
                }

                // The reply gets a fixed 1 second; if tcs is not done by then, the result is
                // false.
                System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(1000));
                return tcs.Task.IsCompleted ? tcs.Task.Result : false;
            }
            catch
            {
                return false;
            }
        }

        public static bool HasAutodrawDrawingConnection => CheckWebConnection("https://inputtools.google.com/request?ime=handwriting&app=autodraw&dbg=1&cs=1&oe=UTF-8");

        public static bool HasAutodrawAssetsConnection => CheckWebConnection("https://autodraw.com/assets/stencils.json");

        public static bool HasDropboxConnection => CheckWebConnection("https://www.dropbox.com");

        public static bool HasGoogleDriveConnection => CheckWebConnection("https://www.googleapis.com/drive/v3/about");

        public static bool HasOneDriveConnection => CheckWebConnection("https://graph.microsoft.com/v1.0/me/drive");

        /// <summary>
        /// Any successful response means reachable. An HTTP error response counts only when it is
        /// 401, which still shows the server answered. Errors with no response, such as DNS or
        /// connection failures, give false, and exceptions other than WebException reach the
        /// caller.
        /// </summary>
        private static bool CheckWebConnection(string url)
        {
            try
            {
                using (var client = new WebClient())
                using (client.OpenRead(url))
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                    return ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized;
                else
                    return false;
            }
        }
    }
}
