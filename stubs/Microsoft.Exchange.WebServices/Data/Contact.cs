// Stands in for Microsoft.Exchange.WebServices.Data.Contact of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class Contact
    {
        public string DisplayName { get; set; }
    }
}
