// Stands in for Microsoft.Exchange.WebServices.Data.Attendee of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class Attendee : EmailAddress
    {
        public Attendee(string address) : base(address)
        {
        }
    }
}
