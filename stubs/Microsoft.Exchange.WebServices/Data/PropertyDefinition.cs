// Stands in for Microsoft.Exchange.WebServices.Data.PropertyDefinition of the EWS Managed API (not served): only the members the room app calls.
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Names one property of an item by its EWS field URI (item:Subject, calendar:Start ...); used as
    /// the key of the item's property bag. Each definition is found again by its XML element name.
    /// </summary>
    public class PropertyDefinition
    {
        internal static readonly Dictionary<string, PropertyDefinition> ByElementName = new Dictionary<string, PropertyDefinition>();

        internal PropertyDefinition(string name, string uri)
        {
            Name = name;
            Uri = uri;
            ByElementName[ElementName] = this;
        }

        public string Name { get; }

        internal string Uri { get; }

        internal string ElementName => Uri.Substring(Uri.IndexOf(':') + 1);

        public override string ToString()
        {
            return Name;
        }
    }
}
