// Stand-in for the whiteboard host SDK: an OAuth application account of a cloud service.
namespace WhiteboardBase
{
    public class CloudAccount
    {
        public string Key { get; set; }

        public string Secret { get; set; }

        public string[] Scopes { get; set; }
    }
}
