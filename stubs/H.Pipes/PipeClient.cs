// Stand-in for H.Pipes (not served): named-pipe client sending and receiving formatted messages.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using H.Formatters;
using H.Pipes.Args;

namespace H.Pipes
{
    /// <summary>
    /// Byte-mode named-pipe client; each message is a 4-byte big-endian length followed by the formatter's bytes.
    /// After the server closes the pipe it connects again once the reconnection interval has passed.
    /// </summary>
    public class PipeClient<T>
    {
        private readonly string pipeName;
        private readonly string serverName;
        private readonly TimeSpan reconnectionInterval;
        private readonly NewtonsoftJsonFormatter formatter;
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource disposeCts = new CancellationTokenSource();
        private NamedPipeClientStream stream;

        public PipeClient(string pipeName, string serverName = ".", TimeSpan? reconnectionInterval = null, NewtonsoftJsonFormatter formatter = null)
        {
            this.pipeName = pipeName;
            this.serverName = serverName;
            this.reconnectionInterval = reconnectionInterval ?? TimeSpan.FromMilliseconds(100);
            this.formatter = formatter ?? new NewtonsoftJsonFormatter();
        }

        /// <summary>
        /// Only this event exists here. The library also raises Connected, Disconnected and
        /// ExceptionOccurred, so read errors in this stub go unreported.
        /// </summary>
        public event EventHandler<ConnectionMessageEventArgs<T>> MessageReceived;

        public bool IsConnected { get; private set; }

        public bool IsConnecting { get; private set; }

        /// <summary>
        /// Connects to the server, waiting until it is there or the token is cancelled.
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            if (IsConnected)
                return;

            IsConnecting = true;
            try
            {
                var newStream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await newStream.ConnectAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    newStream.Dispose();
                    throw;
                }
                stream = newStream;
                IsConnected = true;
            }
            finally
            {
                IsConnecting = false;
            }

            _ = ReadLoopAsync(stream);
        }

        /// <summary>
        /// Sends one message; the client must be connected.
        /// </summary>
        public async Task WriteAsync(T value, CancellationToken cancellationToken = default)
        {
            var current = stream;
            if (!IsConnected || current == null)
                throw new InvalidOperationException("The pipe client is not connected.");

            var payload = formatter.Serialize(value);
            var frame = new byte[4 + payload.Length];
            frame[0] = (byte)(payload.Length >> 24);
            frame[1] = (byte)(payload.Length >> 16);
            frame[2] = (byte)(payload.Length >> 8);
            frame[3] = (byte)payload.Length;
            payload.CopyTo(frame, 4);

            await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await current.WriteAsync(frame, 0, frame.Length, cancellationToken).ConfigureAwait(false);
                await current.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// Closes the pipe and stops reconnecting.
        /// </summary>
        public Task DisposeAsync()
        {
            // Returns Task, where the library's DisposeAsync returns ValueTask.
            disposeCts.Cancel();
            IsConnected = false;
            stream?.Dispose();
            return Task.CompletedTask;
        }

        private async Task ReadLoopAsync(NamedPipeClientStream current)
        {
            try
            {
                var header = new byte[4];
                while (await ReadExactlyAsync(current, header).ConfigureAwait(false))
                {
                    var length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
                    var payload = new byte[length];
                    if (!await ReadExactlyAsync(current, payload).ConfigureAwait(false))
                        break;
                    MessageReceived?.Invoke(this, new ConnectionMessageEventArgs<T>(formatter.Deserialize<T>(payload)));
                }
            }
            catch (Exception)
            {
                // A broken pipe ends the connection like a closed one.
            }

            current.Dispose();
            if (stream != current)
                return;
            IsConnected = false;

            try
            {
                // This stub always reconnects, while the library does so only while AutoReconnect
                // is true.
                await Task.Delay(reconnectionInterval, disposeCts.Token).ConfigureAwait(false);
                if (!IsConnected && !IsConnecting)
                    await ConnectAsync(disposeCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static async Task<bool> ReadExactlyAsync(Stream source, byte[] buffer)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = await source.ReadAsync(buffer, offset, buffer.Length - offset).ConfigureAwait(false);
                if (read == 0)
                    return false;
                offset += read;
            }
            return true;
        }
    }
}
