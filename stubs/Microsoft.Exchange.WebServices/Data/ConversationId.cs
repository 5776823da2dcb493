// Stands in for Microsoft.Exchange.WebServices.Data.ConversationId of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class ConversationId
    {
        public ConversationId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }
    }
}
