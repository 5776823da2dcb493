/*
 * Validates room account settings for Exchange against a given Exchange version, URL and domain,
 * returning an Office365ResponseEnum outcome.
 */
using Microsoft.Exchange.WebServices.Data;
using Galvitia.Service.Enumeration;

namespace Galvitia.Service.Interface
{
    public interface IOffice365Service
    {
        Office365ResponseEnum CheckParameters(ExchangeVersion exchangeVersion, 
            string accountName, string password, string o365Url, string accountRoomName, string accountDomainName);
    }
}
