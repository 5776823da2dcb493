// Stands in for Google.Apis.Calendar.v3.Data.ConferenceData: a request for a new Meet and the entry points of an existing one.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class ConferenceData
    {
        [JsonProperty("createRequest")]
        public virtual CreateConferenceRequest CreateRequest { get; set; }

        [JsonProperty("entryPoints")]
        public virtual IList<EntryPoint> EntryPoints { get; set; }
    }
}
