// Stand-in for the whiteboard host SDK: a ServerConnection with the recap choice.
namespace WhiteboardBase
{
    public class ServerConnectionWithRecap : ServerConnection
    {
        public bool CreateRecap { get; set; }
    }
}
