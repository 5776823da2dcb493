// Stand-in for the whiteboard host SDK: a device connected to the Pod.
namespace WhiteboardBase
{
    public class PodDevice
    {
        public string ConnectionId { get; set; }

        public string UniqueId { get; set; }

        public bool IsAlive { get; set; }
    }
}
