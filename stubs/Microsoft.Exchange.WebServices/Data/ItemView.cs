// Stands in for Microsoft.Exchange.WebServices.Data.ItemView of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class ItemView
    {
        public ItemView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; }

        public PropertySet PropertySet { get; set; }

        public ItemTraversal Traversal { get; set; }

        public OrderByCollection OrderBy { get; } = new OrderByCollection();
    }
}
