// Stand-in for the whiteboard host SDK: the kind of client the host presents itself as.
namespace WhiteboardBase
{
    public enum ClientType
    {
        Desktop,
        Seschat
    }
}
