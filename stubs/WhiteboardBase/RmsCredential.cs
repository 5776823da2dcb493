// Stand-in for the whiteboard host SDK: the credentials of an RMS service user.
namespace WhiteboardBase
{
    public class RmsCredential
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
