// Stand-in for the whiteboard host SDK: the RMS sign-in of the host (plain: no server is called, no user signs in).
using System;
using System.Threading.Tasks;

namespace WhiteboardBase
{
    public class RmsService : ServiceBase
    {
        private static readonly Lazy<RmsService> defaultInstance = new Lazy<RmsService>(() => new RmsService());

        public static RmsService Default => defaultInstance.Value;

        public RmsUser User { get; private set; }

        public Task<RmsCredential> TryCreateServiceUserAsync() => Task.FromResult<RmsCredential>(null);

        public Task<bool> TryLoginAsync() => Task.FromResult(false);

        public Task<bool> TryLoginWithTokenAsync(OAuthTokenResponse token) => Task.FromResult(false);

        public Task<bool> TryInvalidateTokenAsync()
        {
            User = null;
            return Task.FromResult(true);
        }

        public Task LogoutAsync()
        {
            Logout();
            return Task.CompletedTask;
        }

        public void Logout()
        {
            User = null;
        }

        public Task<bool> TransferMeetingAsync(string meetingId, string userId, string name, bool deleteLocal) => Task.FromResult(false);

        public string NormalizeImportErrorMessage(Exception ex) => ex?.Message;
    }
}
