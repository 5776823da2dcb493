// Stands in for Google.Apis.Calendar.v3.Data.CalendarListEntry.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarListEntry
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("accessRole")]
        public virtual string AccessRole { get; set; }
    }
}
