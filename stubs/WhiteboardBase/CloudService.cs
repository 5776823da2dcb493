// Stand-in for the whiteboard host SDK: a cloud drive sign-in (plain: a token handed in is kept, none is fetched).
using System.Threading;
using System.Threading.Tasks;

namespace WhiteboardBase
{
    public abstract class CloudService : ServiceBase
    {
        private string token;

        public bool IsConnected => token != null;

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
