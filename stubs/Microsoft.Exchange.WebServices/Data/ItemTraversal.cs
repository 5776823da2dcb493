// Stands in for Microsoft.Exchange.WebServices.Data.ItemTraversal of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public enum ItemTraversal
    {
        Shallow
    }
}
