// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): the auth routes.
using System.Threading.Tasks;

namespace Dropbox.Api.Auth.Routes
{
    /// <summary>
    /// Routes of the auth namespace.
    /// </summary>
    public class AuthUserRoutes
    {
        private readonly DropboxRequestHandler handler;

        internal AuthUserRoutes(DropboxRequestHandler handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Revokes the client's access token (auth/token/revoke).
        /// </summary>
        public Task TokenRevokeAsync()
        {
            return handler.RpcAsync("auth/token/revoke", null);
        }
    }
}
