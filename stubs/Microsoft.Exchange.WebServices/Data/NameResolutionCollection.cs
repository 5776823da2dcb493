// Stands in for Microsoft.Exchange.WebServices.Data.NameResolutionCollection of the EWS Managed API (not served): only the members the room app calls.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class NameResolutionCollection : IEnumerable<NameResolution>
    {
        private readonly List<NameResolution> _items;

        internal NameResolutionCollection(IEnumerable<NameResolution> items)
        {
            _items = new List<NameResolution>(items);
        }

        public int Count => _items.Count;

        public NameResolution this[int index] => _items[index];

        public IEnumerator<NameResolution> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
