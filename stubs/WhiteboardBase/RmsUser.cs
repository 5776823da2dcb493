// Stand-in for the whiteboard host SDK: the user signed in to the RMS.
namespace WhiteboardBase
{
    public class RmsUser
    {
        public string UserId { get; set; }

        public string UserName { get; set; }
    }
}
