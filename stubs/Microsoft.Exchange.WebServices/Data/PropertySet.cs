// Stands in for Microsoft.Exchange.WebServices.Data.PropertySet of the EWS Managed API (not served): only the members the room app calls.
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class PropertySet
    {
        public PropertySet(params PropertyDefinition[] additionalProperties)
        {
            AdditionalProperties = new List<PropertyDefinition>(additionalProperties);
        }

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] additionalProperties) : this(additionalProperties)
        {
            BasePropertySet = basePropertySet;
        }

        public BasePropertySet? BasePropertySet { get; }

        public IList<PropertyDefinition> AdditionalProperties { get; }

        public BodyType? RequestedBodyType { get; set; }
    }
}
