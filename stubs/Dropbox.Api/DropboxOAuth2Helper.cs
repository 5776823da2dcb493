// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): OAuth 2 authorization URIs and redirects.
using System;
using System.Collections.Generic;

namespace Dropbox.Api
{
    /// <summary>
    /// Builds the Dropbox authorization URI and reads the token from the redirect.
    /// </summary>
    public static class DropboxOAuth2Helper
    {
        private const string AuthorizeUri = "https://www.dropbox.com/oauth2/authorize";

        public static Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, string redirectUri, string state)
        {
            var query = "response_type=token&client_id=" + Uri.EscapeDataString(clientId ?? string.Empty);
            if (!string.IsNullOrEmpty(redirectUri))
                query += "&redirect_uri=" + Uri.EscapeDataString(redirectUri);
            if (!string.IsNullOrEmpty(state))
                query += "&state=" + Uri.EscapeDataString(state);
            return new Uri(AuthorizeUri + "?" + query);
        }

        /// <summary>
        /// Reads the access token from the fragment of the URI the authorization redirected to.
        /// </summary>
        /// <exception cref="ArgumentException">The fragment holds an error or no token.</exception>
        public static OAuth2Response ParseTokenFragment(Uri redirectedUri)
        {
            var values = new Dictionary<string, string>();
            foreach (var pair in redirectedUri.Fragment.TrimStart('#').Split('&'))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                    values[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts[1].Replace('+', ' '));
            }

            if (values.TryGetValue("error", out var error))
            {
                values.TryGetValue("error_description", out var description);
                throw new ArgumentException($"Authorization failed: {error} {description}".TrimEnd(), nameof(redirectedUri));
            }
            if (!values.TryGetValue("access_token", out var accessToken) || string.IsNullOrEmpty(accessToken))
                throw new ArgumentException("The redirect holds no access token.", nameof(redirectedUri));

            values.TryGetValue("state", out var state);
            return new OAuth2Response(accessToken, state);
        }
    }
}
