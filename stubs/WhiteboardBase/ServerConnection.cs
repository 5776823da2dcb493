// Stand-in for the whiteboard host SDK: the RMS meeting a Pod client asks to join.
namespace WhiteboardBase
{
    public class ServerConnection
    {
        public string ServerUrl { get; set; }

        public string MeetingId { get; set; }

        public string ModeratorPIN { get; set; }
    }
}
