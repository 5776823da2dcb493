// Stand-in for the whiteboard host SDK: the GoogleDriveService sign-in of the host (plain: a token handed in is kept, none is fetched).
using System;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.Service.Cloud;

namespace WhiteboardBase
{
    public class GoogleDriveService : ServiceBase
    {
        private static readonly Lazy<GoogleDriveService> defaultInstance = new Lazy<GoogleDriveService>(() => new GoogleDriveService());
        private string token;

        public static GoogleDriveService Default => defaultInstance.Value;

        public Task<bool> TryConnectWithTokenAsync(string token)
        {
            this.token = token;
            return Task.FromResult(true);
        }

        public Task<bool> TryInvalidateTokenAsync()
        {
            token = null;
            return Task.FromResult(true);
        }

        public void Disconnect()
        {
            token = null;
        }

        public Task<ServiceToken> GetTokenAsync(bool onlySilent = false, CancellationToken cancel = default)
        {
            return Task.FromResult(token == null ? null : new ServiceToken { AccessToken = token });
        }
    }
}
