// Stand-in for the whiteboard host SDK: an access token of a cloud service.
namespace WhiteboardBase
{
    public class ServiceToken
    {
        public string AccessToken { get; set; }
    }
}
