// Stand-in for the whiteboard host SDK: an OAuth token with its expiry.
namespace WhiteboardBase
{
    public class OAuthTokenResponse
    {
        public string Token { get; set; }

        public long UnixExpireUtc { get; set; }
    }
}
