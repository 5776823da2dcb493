// Stands in for Microsoft.Exchange.WebServices.Data.ItemId of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class ItemId
    {
        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        internal ItemId(string uniqueId, string changeKey) : this(uniqueId)
        {
            ChangeKey = changeKey;
        }

        public string UniqueId { get; }

        internal string ChangeKey { get; }

        public static implicit operator ItemId(string uniqueId)
        {
            return new ItemId(uniqueId);
        }
    }
}
