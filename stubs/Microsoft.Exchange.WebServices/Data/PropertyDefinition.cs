// Stands in for Microsoft.Exchange.WebServices.Data.PropertyDefinition of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Names one property of an item; used as the key of the item's property bag.
    /// </summary>
    public class PropertyDefinition
    {
        internal PropertyDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
