// Stand-in for Katana's header and query collections as SignalR.Core reads them (its INameValueCollection).
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.AspNet.SignalR.Hosting;

namespace Microsoft.Owin.Hosting
{
    internal class NameValues : INameValueCollection
    {
        private readonly NameValueCollection values;

        public NameValues(NameValueCollection values)
        {
            this.values = values;
        }

        public string this[string key] => values[key];

        public string Get(string key) => values.Get(key);

        public IEnumerable<string> GetValues(string key) => values.GetValues(key);

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() =>
            values.AllKeys.SelectMany(key => values.GetValues(key) ?? new string[0], (key, value) => new KeyValuePair<string, string>(key, value)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
