/*
 * Holds named numbers; ToString writes them as "key=value" joined by ", ", or an empty string when
 * Items is null.
 */
using System.Collections.Generic;
using System.Linq;

namespace HealthCheckWindows
{
    public class HealthItemDictionary
    {
        public Dictionary<string, double> Items;

        public override string ToString() => string.Join(", ", Items?.Select(i => $"{i.Key}={i.Value}") ?? Enumerable.Empty<string>());
    }
}
