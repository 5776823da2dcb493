// Stands in for Microsoft.Exchange.WebServices.Data.OrderByCollection of the EWS Managed API (not served): only the members the room app calls.
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class OrderByCollection
    {
        private readonly List<KeyValuePair<PropertyDefinition, SortDirection>> _orderBy = new List<KeyValuePair<PropertyDefinition, SortDirection>>();

        public void Add(PropertyDefinition propertyDefinition, SortDirection sortDirection)
        {
            _orderBy.Add(new KeyValuePair<PropertyDefinition, SortDirection>(propertyDefinition, sortDirection));
        }

        internal IEnumerable<KeyValuePair<PropertyDefinition, SortDirection>> Entries => _orderBy;
    }
}
