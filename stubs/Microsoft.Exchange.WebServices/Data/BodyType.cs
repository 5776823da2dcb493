// Stands in for Microsoft.Exchange.WebServices.Data.BodyType of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public enum BodyType
    {
        HTML, Text
    }
}
