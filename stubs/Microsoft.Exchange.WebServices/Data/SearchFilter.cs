// Stands in for Microsoft.Exchange.WebServices.Data.SearchFilter of the EWS Managed API (not served): only the members the room app calls.
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class SearchFilter
    {
        /// <summary>
        /// Only equality and collections exist here. The library also has comparison, containment
        /// and negation filters.
        /// </summary>
        public class IsEqualTo : SearchFilter
        {
            public IsEqualTo(PropertyDefinition propertyDefinition, object value)
            {
                PropertyDefinition = propertyDefinition;
                Value = value;
            }

            public PropertyDefinition PropertyDefinition { get; }

            public object Value { get; }
        }

        public class SearchFilterCollection : SearchFilter
        {
            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
            {
                LogicalOperator = logicalOperator;
                SearchFilters = new List<SearchFilter>(searchFilters);
            }

            public LogicalOperator LogicalOperator { get; }

            public IList<SearchFilter> SearchFilters { get; }
        }
    }
}
