// Stands in for Google.Apis.Calendar.v3.Data.EventReminder.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class EventReminder
    {
        [JsonProperty("method")]
        public virtual string Method { get; set; }

        [JsonProperty("minutes")]
        public virtual int? Minutes { get; set; }
    }
}
