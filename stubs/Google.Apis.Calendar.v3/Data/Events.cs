// Stands in for Google.Apis.Calendar.v3.Data.Events: one page of a calendar's events.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class Events
    {
        [JsonProperty("items")]
        public virtual IList<Event> Items { get; set; }
    }
}
