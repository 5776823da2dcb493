// Stand-in for the whiteboard host SDK: a plug-in's handler for a plain command of the room program on the host's pipe.
using NamedPipeWrapper;

namespace WhiteboardBase
{
    public interface IPipeCommand
    {
        bool CanApply(string command);

        bool TryApply(NamedPipeConnection<string, string> connection, string command);
    }
}
