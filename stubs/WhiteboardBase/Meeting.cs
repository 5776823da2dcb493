// Stand-in for the whiteboard host SDK: the meeting open on the whiteboard.
namespace WhiteboardBase
{
    public class Meeting
    {
        public bool? CreateRecap { get; set; }

        public bool DeleteFoldersOnDispose { get; set; }

        public bool IsLocal { get; set; }

        public ServerConnection SharedConnection { get; set; }
    }
}
