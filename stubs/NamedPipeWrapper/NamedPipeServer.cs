// Stand-in for the NamedPipeWrapper library (not served): pipe server that reads and writes one type.
namespace NamedPipeWrapper
{
    /// <summary>
    /// A <see cref="NamedPipeServer{TRead, TWrite}"/> whose messages both ways are <typeparamref name="TReadWrite"/>.
    /// </summary>
    public class NamedPipeServer<TReadWrite> : NamedPipeServer<TReadWrite, TReadWrite>
    {
        public NamedPipeServer(string pipeName)
            : base(pipeName)
        {
        }
    }
}
