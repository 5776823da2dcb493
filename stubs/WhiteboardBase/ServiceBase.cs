// Stand-in for the whiteboard host SDK: the base of the host's services.
namespace WhiteboardBase
{
    public class ServiceBase
    {
    }
}
