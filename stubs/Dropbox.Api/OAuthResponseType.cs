// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): OAuth 2 response types.
namespace Dropbox.Api
{
    /// <summary>
    /// What the authorization page sends back to the redirect URI.
    /// </summary>
    public enum OAuthResponseType
    {
        /// <summary>
        /// The access token, in the URI fragment.
        /// </summary>
        Token,
    }
}
