using System;
using Microsoft.Identity.Client;

namespace Galvitia.Service.Cloud
{
    /// <summary>
    /// An access token of a cloud service and when it expires.
    /// </summary>
    public class ServiceToken
    {
        public string AccessToken { get; set; }

        public DateTimeOffset ExpiresOn { get; set; }

        public static explicit operator ServiceToken(AuthenticationResult result)
        {
            return result == null ? null : new ServiceToken { AccessToken = result.AccessToken, ExpiresOn = result.ExpiresOn };
        }
    }
}
