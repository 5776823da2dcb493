// Stands in for Microsoft.Exchange.WebServices.Data.Mailbox of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class Mailbox
    {
        public Mailbox(string address)
        {
            Address = address;
        }

        public string Address { get; }

        public static implicit operator Mailbox(string address)
        {
            return new Mailbox(address);
        }
    }
}
