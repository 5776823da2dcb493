// Stand-in for the NamedPipeWrapper library (not served): one open pipe between a client and a server.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace NamedPipeWrapper
{
    /// <summary>
    /// An open pipe with one reader thread; messages of type <typeparamref name="TRead"/> come in,
    /// messages of type <typeparamref name="TWrite"/> go out.
    /// </summary>
    public class NamedPipeConnection<TRead, TWrite>
    {
        private readonly PipeStream stream;
        private readonly object writeLock = new object();
        private volatile bool closing;

        internal NamedPipeConnection(PipeStream stream)
        {
            this.stream = stream;
        }

        internal event ConnectionMessageEventHandler<TRead, TWrite> ReceiveMessage;

        internal event ConnectionEventHandler<TRead, TWrite> Disconnected;

        internal event PipeExceptionEventHandler Error;

        /// <summary>
        /// Sends a message to the other end; a failed write is reported through the error event.
        /// </summary>
        public void PushMessage(TWrite message)
        {
            try
            {
                lock (writeLock)
                {
                    PipeMessageFormat.Write(stream, message);
                }
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
        }

        internal void Open()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "NamedPipeConnection reader" }.Start();
        }

        internal void Close()
        {
            closing = true;
            stream.Dispose();
        }

        private void ReadLoop()
        {
            try
            {
                while (PipeMessageFormat.TryRead(stream, out TRead message))
                {
                    ReceiveMessage?.Invoke(this, message);
                }
            }
            catch (Exception ex)
            {
                if (!closing && !(ex is ObjectDisposedException))
                    Error?.Invoke(ex);
            }
            finally
            {
                stream.Dispose();
                Disconnected?.Invoke(this);
            }
        }
    }
}
