using System;

namespace Galvitia.Google.Data
{
    public class UserToken
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public string IdToken { get; set; }

        /// <summary>
        /// Lifetime of the access token in seconds, counted from Received.
        /// </summary>
        public long ExpiresIn { get; set; }

        public DateTimeOffset Received { get; set; }
    }
}
