// Stands in for Google.Apis.Calendar.v3.Data.Event: the event fields the tree reads and writes, with their JSON names.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class Event
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }

        [JsonProperty("location")]
        public virtual string Location { get; set; }

        [JsonProperty("start")]
        public virtual EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public virtual EventDateTime End { get; set; }

        [JsonProperty("attendees")]
        public virtual IList<EventAttendee> Attendees { get; set; }

        [JsonProperty("organizer")]
        public virtual OrganizerData Organizer { get; set; }

        [JsonProperty("reminders")]
        public virtual RemindersData Reminders { get; set; }

        [JsonProperty("conferenceData")]
        public virtual ConferenceData ConferenceData { get; set; }

        [JsonProperty("extendedProperties")]
        public virtual ExtendedPropertiesData ExtendedProperties { get; set; }

        [JsonProperty("hangoutLink")]
        public virtual string HangoutLink { get; set; }

        public class OrganizerData
        {
            [JsonProperty("email")]
            public virtual string Email { get; set; }

            [JsonProperty("displayName")]
            public virtual string DisplayName { get; set; }
        }

        public class RemindersData
        {
            [JsonProperty("useDefault")]
            public virtual bool? UseDefault { get; set; }

            [JsonProperty("overrides")]
            public virtual IList<EventReminder> Overrides { get; set; }
        }

        /// <summary>
        /// Unlike the library's, this has no private map, only the shared one.
        /// </summary>
        public class ExtendedPropertiesData
        {
            [JsonProperty("shared")]
            public virtual IDictionary<string, string> Shared { get; set; }
        }
    }
}
