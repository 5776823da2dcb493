// Stands in for Microsoft.Exchange.WebServices.Data.ExchangeVersion of the EWS Managed API.
// The values keep the library's numbering, since the version travels as a number in JSON.
namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2007_SP1,
        Exchange2010,
        Exchange2010_SP1,
        Exchange2010_SP2,
        Exchange2013,
        Exchange2013_SP1,
        Exchange2015,
        Exchange2016
    }
}
