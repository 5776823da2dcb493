// Stand-in for the NamedPipeWrapper library (not served): pipe server accepting any number of clients.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace NamedPipeWrapper
{
    /// <summary>
    /// Listens on a named pipe; each client gets its own connection and reader thread.
    /// </summary>
    public class NamedPipeServer<TRead, TWrite>
    {
        private readonly string pipeName;
        private readonly List<NamedPipeConnection<TRead, TWrite>> connections = new List<NamedPipeConnection<TRead, TWrite>>();
        private CancellationTokenSource listenCts;
        private NamedPipeServerStream waitingStream;

        public NamedPipeServer(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public event ConnectionEventHandler<TRead, TWrite> ClientConnected;

        public event ConnectionEventHandler<TRead, TWrite> ClientDisconnected;

        public event ConnectionMessageEventHandler<TRead, TWrite> ClientMessage;

        public event PipeExceptionEventHandler Error;

        /// <summary>
        /// Starts accepting clients in the background; returns at once.
        /// </summary>
        public void Start()
        {
            listenCts = new CancellationTokenSource();
            var cancel = listenCts.Token;
            Task.Run(() => ListenAsync(cancel));
        }

        /// <summary>
        /// Sends a message to every connected client.
        /// </summary>
        public void PushMessage(TWrite message)
        {
            foreach (var connection in Snapshot())
                connection.PushMessage(message);
        }

        /// <summary>
        /// Stops accepting clients and closes every connection.
        /// </summary>
        public void Stop()
        {
            listenCts?.Cancel();
            waitingStream?.Dispose();
            foreach (var connection in Snapshot())
                connection.Close();
        }

        private NamedPipeConnection<TRead, TWrite>[] Snapshot()
        {
            lock (connections)
            {
                return connections.ToArray();
            }
        }

        private async Task ListenAsync(CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested)
            {
                // Clients connect straight to this pipe name. The library's server instead gives
                // each client its own data pipe through a handshake pipe.
                var stream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                waitingStream = stream;
                try
                {
                    await stream.WaitForConnectionAsync(cancel).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    stream.Dispose();
                    if (!cancel.IsCancellationRequested)
                        Error?.Invoke(ex);
                    return;
                }
                if (cancel.IsCancellationRequested)
                {
                    stream.Dispose();
                    return;
                }

                var connection = new NamedPipeConnection<TRead, TWrite>(stream);
                connection.ReceiveMessage += (c, message) => ClientMessage?.Invoke(c, message);
                connection.Error += (ex) => Error?.Invoke(ex);
                connection.Disconnected += (c) =>
                {
                    lock (connections)
                    {
                        connections.Remove(c);
                    }
                    ClientDisconnected?.Invoke(c);
                };
                lock (connections)
                {
                    connections.Add(connection);
                }
                ClientConnected?.Invoke(connection);
                connection.Open();
            }
        }
    }
}
