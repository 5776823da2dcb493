// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): result of an OAuth 2 authorization.
namespace Dropbox.Api
{
    /// <summary>
    /// The token the authorization gave.
    /// </summary>
    public class OAuth2Response
    {
        internal OAuth2Response(string accessToken, string state)
        {
            AccessToken = accessToken;
            State = state;
        }

        public string AccessToken { get; }

        public string State { get; }
    }
}
