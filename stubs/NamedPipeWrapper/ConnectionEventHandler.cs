// Stand-in for the NamedPipeWrapper library (not served): connection event delegate.
namespace NamedPipeWrapper
{
    /// <summary>
    /// Handles an event of a pipe connection (connected, disconnected).
    /// </summary>
    public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection);
}
