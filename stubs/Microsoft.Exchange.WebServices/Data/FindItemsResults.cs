// Stands in for Microsoft.Exchange.WebServices.Data.FindItemsResults of the EWS Managed API (not served): only the members the room app calls.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        internal FindItemsResults(IEnumerable<TItem> items)
        {
            Items = new List<TItem>(items).AsReadOnly();
        }

        public IList<TItem> Items { get; }

        public IEnumerator<TItem> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
