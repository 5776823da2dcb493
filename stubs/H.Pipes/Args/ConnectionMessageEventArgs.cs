// Stand-in for H.Pipes (not served): arguments of a received pipe message.
using System;

namespace H.Pipes.Args
{
    /// <summary>
    /// Carries one message received on the pipe.
    /// </summary>
    public class ConnectionMessageEventArgs<T> : EventArgs
    {
        public ConnectionMessageEventArgs(T message)
        {
            Message = message;
        }

        public T Message { get; }
    }
}
