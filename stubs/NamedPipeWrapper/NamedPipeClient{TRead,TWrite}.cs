// Stand-in for the NamedPipeWrapper library (not served): pipe client with optional reconnection.
using System;
using System.IO.Pipes;
using System.Threading;

namespace NamedPipeWrapper
{
    /// <summary>
    /// Connects to a <see cref="NamedPipeServer{TRead, TWrite}"/> on a background thread and raises
    /// <see cref="ServerMessage"/> for every message the server sends.
    /// </summary>
    public class NamedPipeClient<TRead, TWrite>
    {
        private readonly string pipeName;
        private readonly string serverName;
        private readonly ManualResetEvent connected = new ManualResetEvent(false);
        private NamedPipeConnection<TRead, TWrite> connection;
        private volatile bool stopped;

        public NamedPipeClient(string pipeName, string serverName = ".")
        {
            this.pipeName = pipeName;
            this.serverName = serverName;
        }

        /// <summary>
        /// Connect again after the server closed the pipe.
        /// </summary>
        public bool AutoReconnect { get; set; }

        public event ConnectionMessageEventHandler<TRead, TWrite> ServerMessage;

        public event ConnectionEventHandler<TRead, TWrite> Disconnected;

        public event PipeExceptionEventHandler Error;

        /// <summary>
        /// Starts connecting in the background; returns at once.
        /// </summary>
        public void Start()
        {
            stopped = false;
            new Thread(Connect) { IsBackground = true, Name = "NamedPipeClient " + pipeName }.Start();
        }

        /// <summary>
        /// Sends a message to the server; dropped when not connected.
        /// </summary>
        public void PushMessage(TWrite message)
        {
            connection?.PushMessage(message);
        }

        /// <summary>
        /// Closes the connection and stops connecting.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            connection?.Close();
        }

        public void WaitForConnection()
        {
            connected.WaitOne();
        }

        public void WaitForConnection(TimeSpan timeout)
        {
            connected.WaitOne(timeout);
        }

        private void Connect()
        {
            try
            {
                NamedPipeClientStream stream = null;
                while (!stopped)
                {
                    stream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    try
                    {
                        stream.Connect(500);
                        break;
                    }
                    catch (TimeoutException)
                    {
                        stream.Dispose();
                        stream = null;
                    }
                }
                if (stream == null)
                    return;
                if (stopped)
                {
                    stream.Dispose();
                    return;
                }

                var newConnection = new NamedPipeConnection<TRead, TWrite>(stream);
                newConnection.ReceiveMessage += (c, message) => ServerMessage?.Invoke(c, message);
                newConnection.Error += (ex) => Error?.Invoke(ex);
                newConnection.Disconnected += OnDisconnected;
                connection = newConnection;
                connected.Set();
                newConnection.Open();
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
        }

        private void OnDisconnected(NamedPipeConnection<TRead, TWrite> closed)
        {
            connected.Reset();
            connection = null;
            Disconnected?.Invoke(closed);
            if (AutoReconnect && !stopped)
                Start();
        }
    }
}
