// Stands in for Microsoft.Exchange.WebServices.Data.AutodiscoverRedirectionUrlValidationCallback of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);
}
