using System;

namespace Galvitia.VC.Webex.Data
{
    public class UserToken
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        /// <summary>
        /// Nullable, though the token exchange in OAuthService always fills it in.
        /// </summary>
        public DateTimeOffset? AccessTokenExpiration { get; set; }
    }
}
