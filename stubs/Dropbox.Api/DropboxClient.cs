// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): client of a signed-in user.
using System;
using System.Net.Http;
using Dropbox.Api.Auth.Routes;
using Dropbox.Api.Files.Routes;

namespace Dropbox.Api
{
    /// <summary>
    /// Calls the Dropbox API v2 for the user of an access token.
    /// </summary>
    public class DropboxClient : IDisposable
    {
        private readonly bool ownsHttpClient;
        private readonly DropboxRequestHandler handler;

        public DropboxClient(string oauth2AccessToken, DropboxClientConfig config)
        {
            var httpClient = config?.HttpClient;
            if (httpClient == null)
            {
                httpClient = new HttpClient();
                ownsHttpClient = true;
            }
            handler = new DropboxRequestHandler(oauth2AccessToken, config ?? new DropboxClientConfig(null, 0), httpClient);
            Auth = new AuthUserRoutes(handler);
            Files = new FilesUserRoutes(handler);
        }

        public AuthUserRoutes Auth { get; }

        public FilesUserRoutes Files { get; }

        public void Dispose()
        {
            if (ownsHttpClient)
                handler.HttpClient.Dispose();
        }
    }
}
