// Stands in for Microsoft.Exchange.WebServices.Data.NameResolution of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class NameResolution
    {
        public Contact Contact { get; set; }

        public EmailAddress Mailbox { get; set; }
    }
}
