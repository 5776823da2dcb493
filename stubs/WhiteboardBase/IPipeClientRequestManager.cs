// Stand-in for the whiteboard host SDK: a plug-in's handler for a request of the room program on the host's pipe.
using System.Threading.Tasks;
using NamedPipeWrapper;

namespace WhiteboardBase
{
    public interface IPipeClientRequestManager
    {
        bool CanApply(PipeClientRequest request);

        Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request);
    }
}
