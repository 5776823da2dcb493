// Stands in for Google.Apis.Calendar.v3.Data.EventDateTime: the RFC 3339 time as sent, and read back as local time.
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class EventDateTime
    {
        [JsonProperty("dateTime")]
        public virtual string DateTimeRaw { get; set; }

        [JsonProperty("date")]
        public virtual string Date { get; set; }

        [JsonProperty("timeZone")]
        public virtual string TimeZone { get; set; }

        [JsonIgnore]
        public virtual DateTime? DateTime => DateTimeRaw == null ? (DateTime?)null : DateTimeOffset.Parse(DateTimeRaw, CultureInfo.InvariantCulture).LocalDateTime;
    }
}
