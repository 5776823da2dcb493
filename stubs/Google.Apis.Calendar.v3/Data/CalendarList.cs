// Stands in for Google.Apis.Calendar.v3.Data.CalendarList.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        [JsonProperty("items")]
        public virtual IList<CalendarListEntry> Items { get; set; }
    }
}
