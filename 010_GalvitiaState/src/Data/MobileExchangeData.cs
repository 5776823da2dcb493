/*
 * Settings for connecting to Exchange Web Services: the EWS schema version, the endpoint Url, and
 * the account's user name, password, UPN and domain.
 */
using Microsoft.Exchange.WebServices.Data;

namespace Galvitia.State.Data
{
    public class MobileExchangeData
    {
        /// <summary>
        /// Ex.ExchangeVersion.Exchange2010_SP2
        /// </summary>
        public ExchangeVersion EwsVersion { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string Url { get; set; }

        public string Upn { get; set; }

        public string DomainName { get; set; }
    }
}
