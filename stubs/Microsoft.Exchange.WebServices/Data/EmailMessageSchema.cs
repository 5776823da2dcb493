// Stands in for Microsoft.Exchange.WebServices.Data.EmailMessageSchema of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class EmailMessageSchema : ItemSchema
    {
        public static readonly PropertyDefinition From = new PropertyDefinition("From", "message:From");

        private EmailMessageSchema()
        {
        }
    }
}
