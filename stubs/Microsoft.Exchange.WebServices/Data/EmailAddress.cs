// Stands in for Microsoft.Exchange.WebServices.Data.EmailAddress of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class EmailAddress
    {
        public EmailAddress()
        {
        }

        public EmailAddress(string address)
        {
            Address = address;
        }

        public string Name { get; set; }

        public string Address { get; set; }
    }
}
