// Stand-in for the NamedPipeWrapper library (not served): pipe client that reads and writes one type.
namespace NamedPipeWrapper
{
    /// <summary>
    /// A <see cref="NamedPipeClient{TRead, TWrite}"/> whose messages both ways are <typeparamref name="TReadWrite"/>.
    /// </summary>
    public class NamedPipeClient<TReadWrite> : NamedPipeClient<TReadWrite, TReadWrite>
    {
        public NamedPipeClient(string pipeName, string serverName = ".")
            : base(pipeName, serverName)
        {
        }
    }
}
