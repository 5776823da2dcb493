// Stand-in for the whiteboard host SDK: the plug-in contract the host calls in Order.
namespace WhiteboardBase
{
    public interface IPlugin
    {
        int Order { get; }

        void Initialize();
    }
}
