// Stands in for Microsoft.Exchange.WebServices.Data.ResolveNameSearchLocation of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public enum ResolveNameSearchLocation
    {
        DirectoryThenContacts
    }
}
