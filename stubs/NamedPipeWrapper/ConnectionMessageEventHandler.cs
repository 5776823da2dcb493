// Stand-in for the NamedPipeWrapper library (not served): message event delegate.
namespace NamedPipeWrapper
{
    /// <summary>
    /// Handles a message received on a pipe connection.
    /// </summary>
    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message);
}
