// Stands in for Google.Apis.Calendar.v3.Data.EventAttendee.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class EventAttendee
    {
        [JsonProperty("email")]
        public virtual string Email { get; set; }

        [JsonProperty("displayName")]
        public virtual string DisplayName { get; set; }

        [JsonProperty("organizer")]
        public virtual bool? Organizer { get; set; }

        [JsonProperty("self")]
        public virtual bool? Self { get; set; }
    }
}
