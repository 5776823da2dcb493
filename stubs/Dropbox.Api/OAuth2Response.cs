// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): result of an OAuth 2 authorization.
namespace Dropbox.Api
{
    /// <summary>
    /// The token the authorization gave.
    /// </summary>
    public class OAuth2Response
    {
        internal OAuth2Response(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }
}
